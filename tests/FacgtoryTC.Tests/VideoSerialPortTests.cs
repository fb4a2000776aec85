/*
 * Checks the frames the serial worker writes to the fake receiver for each event posted to its
 * loop, and what it does with the replies written back. Setting ops 0, 2 and 6 set shutter, ISO
 * and exposure mode, ops 1, 3 and 7 read them back, and op 4 pings; replies start with a status
 * byte and end up as strings in DataManager. Other tests cover record ops, the decoder's I-frame
 * request, the periodic pairing status, custom and raw data, quitting, pairing mode, and how the
 * reply parser handles noise, damaged frames and split frames.
 */
using System;
using System.Linq;
using Xunit;

[Collection("Serial link")]
public class VideoSerialPortTests
{
    /// <summary>
    /// These are the values the program writes into byte 5; ToCustom works out to 0x17 | 0x60 =
    /// 0x77.
    /// </summary>
    private const byte ToCamera = 0x01;          // module 1/0
    private const byte ToLink = 14;              // module 14/0
    private const byte ToCustom = 0x17 | (3 << 5);
    /// <summary>
    /// The payload the program sends for shutter data 1000; behind a zero status byte, the same
    /// bytes form the reply that reads back as "1/1000".
    /// </summary>
    private static readonly byte[] Shutter1000 = { 1, 0xE8, 0x83, 0, 0, 0, 0 };

    private readonly SerialLinkFixture m_link;
    private LinkDevice Device => m_link.Device;

    public VideoSerialPortTests(SerialLinkFixture link)
    {
        m_link = link;
        Device.Clear();
    }

    /// <summary>
    /// Events go straight to the serial worker's loop, which the fixture's tick keeps running.
    /// </summary>
    private static void Post(BaseEvent e) => ThreadPool.Video2025PortLoop.PostEvent(e);
    private static CameraSettingEvent Setting(int op, uint data = 0) => new CameraSettingEvent { op = op, data = data };
    private static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000) => SerialLinkFixture.WaitUntil(condition, timeoutMs);

    [Fact]
    public void Shutter_SetSendsReciprocalValue_AndReadReplySetsShutterReadValue()
    {
        Post(Setting(0, 1000));
        var set = Device.WaitFrame(0x02, 0x28);
        Assert.Equal(ToCamera, set.Receiver);
        Assert.Equal(Shutter1000, set.Payload);

        DataManager.Instance.ShutterReadValue = "--";
        Post(Setting(1));
        Assert.Empty(Device.WaitFrame(0x02, 0x29).Payload);
        // A leading status of 0 means success, and the seven bytes after it are parsed as the
        // shutter value.
        Device.Write(LinkDevice.Reply(0x02, 0x29, new byte[] { 0 }.Concat(Shutter1000).ToArray()));
        Assert.True(WaitUntil(() => DataManager.Instance.ShutterReadValue == "1/1000"));
        // A non-zero status gives "失败" followed by the code, here 255, whatever bytes come after
        // it.
        Device.Write(LinkDevice.Reply(0x02, 0x29, 0xFF, 0, 0, 0, 0, 0, 0, 0));
        Assert.True(WaitUntil(() => DataManager.Instance.ShutterReadValue == "失败(255)"));
    }

    [Fact]
    public void ISO_SetSendsOneByte_AndReadReplySetsISOReadValue()
    {
        Post(Setting(2, 5));
        // Op 2 sends its data as a single byte.
        Assert.Equal(new byte[] { 5 }, Device.WaitFrame(0x02, 0x2A).Payload);

        DataManager.Instance.ISOReadValue = "--";
        Post(Setting(3));
        Assert.Empty(Device.WaitFrame(0x02, 0x2B).Payload);
        Device.Write(LinkDevice.Reply(0x02, 0x2B, 0, 5));
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "5"));
        // A one-byte reply is an error code only.
        Device.Write(LinkDevice.Reply(0x02, 0x2B, 1));
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "失败"));
    }

    [Fact]
    public void ExposureMode_SetMapsAutoAndManual_AndReadReplySetsModeReadValue()
    {
        // Data 0 maps to mode byte 1 and data 1 to mode byte 4, each followed by a zero.
        Post(Setting(6, 0));
        Assert.Equal(new byte[] { 1, 0 }, Device.WaitFrame(0x02, 0x1E).Payload);
        Post(Setting(6, 1));
        Assert.Equal(new byte[] { 4, 0 }, Device.WaitFrame(0x02, 0x1E).Payload);

        DataManager.Instance.ModeReadValue = "--";
        Post(Setting(7));
        Assert.Empty(Device.WaitFrame(0x02, 0x1F).Payload);
        // Mode byte 4, the same value that data 1 sends, reads back as "手动挡".
        Device.Write(LinkDevice.Reply(0x02, 0x1F, 0, 4, 0));
        Assert.True(WaitUntil(() => DataManager.Instance.ModeReadValue == "手动挡"));
    }

    [Fact]
    public void OneKeyTestParameters_GoOutAsModeShutterISO_InThatOrder()
    {
        // As OnApplyTestParams posts them.
        Post(new CameraSettingEvent { op = 6, data = 1 });
        Post(new CameraSettingEvent { op = 0, data = 1000 });
        Post(new CameraSettingEvent { op = 2, data = 6 });

        // Frames driven by the tick, such as the pairing status, can arrive in between, so only
        // command set 0x02 is kept before the order is checked.
        var camera = Device.FramesUntil(0x02, 0x2A).Where(f => f.CmdSet == 0x02).ToList();
        Assert.Equal(new byte[] { 0x1E, 0x28, 0x2A }, camera.Select(f => f.CmdId));
        Assert.Equal(new byte[] { 4, 0 }, camera[0].Payload);
        Assert.Equal(Shutter1000, camera[1].Payload);
        Assert.Equal(new byte[] { 6 }, camera[2].Payload);
    }

    [Fact]
    public void Ping_SendsOneToNine_AndLogsTheReply()
    {
        Post(Setting(4));
        var ping = Device.WaitFrame(0x00, 0x00);
        Assert.Equal(ToCamera, ping.Receiver);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, ping.Payload);

        // The nine reply bytes are logged as data1 through data9.
        Device.Write(LinkDevice.Reply(0x00, 0x00, 21, 22, 23, 24, 25, 26, 27, 28, 29));
        Assert.True(m_link.Logged("data1=21, data2=22, data3=23, data4=24, data5=25, data6=26, data7=27, data8=28, data9=29"));
    }

    [Fact]
    public void Record_StartAndStopOps_SetAndClearTheDecodersRecordFlag()
    {
        Post(Setting((int)VideoCameraSettingOp.START_RECORD_VIDEO));
        Assert.True(WaitUntil(() => RC150.GetRecordFlag()));
        Post(Setting((int)VideoCameraSettingOp.STOP_RECORD_VIDEO));
        Assert.True(WaitUntil(() => !RC150.GetRecordFlag()));
    }

    [Fact]
    public void DecoderIFrameRequest_ReachesTheLinkAfterCollection_AndCancelHasItsOwnForm()
    {
        // Running a full collection with finalizers first means the callback the decoder calls
        // back through must still be alive when StartDecodeThread runs.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // What OpenUSBPort calls; the decoder asks back through the registered callback.
        RC150.StartDecodeThread();
        var request = Device.WaitFrame(0x01, 0x01);
        Assert.Equal(ToLink, request.Receiver);
        // The cancel (op 1) differs only in bit 5 of byte 5 and in the last byte, which equals
        // byte 5 in both forms: 0x24 is 36 and 0x04 is 4.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x24, 0, 0, 0, 36 }, request.Payload);

        Post(new RequestIFrameEvent { op = 1 });
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0x04, 0, 0, 0, 4 }, Device.WaitFrame(0x01, 0x01).Payload);
    }

    [Fact]
    public void PairingStatus_IsReportedEachSecond()
    {
        // Reads back the output speed the worker set on the pty.
        Assert.Equal(921600u, Device.Speed());
        // Waiting up to 3 s lets a once-a-second report be seen even if one was just missed.
        var status = Device.WaitFrame(0x09, 0x55, 3000);
        Assert.Equal(ToLink, status.Receiver);
        Assert.Equal(new byte[] { 0x00, 0x02 }, status.Payload);
    }

    [Fact]
    public void CustomAndRawData_AreWritten()
    {
        var custom = new VideoSendSerialProtoEvent(DataManager.CMD_ID_SEND_CUSTOM_DATA) { proto = new byte[] { 7, 8, 9 } };
        Post(custom);
        var frame = Device.WaitFrame(0x09, 0x63);
        // Custom data goes to receiver 0x77 under 09/63, while raw data is written unframed, so
        // WaitBytes looks for the exact bytes.
        Assert.Equal(ToCustom, frame.Receiver);
        Assert.Equal(new byte[] { 7, 8, 9 }, frame.Payload);

        byte[] raw = { 0xA1, 0xB2, 0xC3, 0xD4, 0xE5 };
        Post(new Video2025SerialDataEvent { data = raw });
        Assert.True(Device.WaitBytes(raw));
    }

    [Fact]
    public void Quit_MakesTheWorkerLeaveItsLoop()
    {
        // This worker runs on a fresh EventLoop of its own, so quitting it leaves the fixture's
        // worker running.
        var worker = new Video2025SerialPortThread(new EventLoop());
        worker.ExitThreadAsync();
        Assert.True(m_link.Logged("VideoPortThread Exit"));
    }

    [Fact]
    public void PairingMode_RequestsUntilTheChannelReplySucceeds()
    {
        // Mode 2 turns pairing on for the shared worker; the finally block restores 1 so later
        // tests in the collection see normal mode.
        ConfigManager.Instance.SettingMode = 2;
        try
        {
            var request = Device.WaitFrame(0x09, 0xC5, 8000);
            Assert.Equal(ToLink, request.Receiver);
            Assert.Equal(new byte[] { 0, 0x33, 0x33, 0x33, 0x33 }, request.Payload);

            // Status 0 to the pairing request makes the worker send 09/39 with payload 12, 0, 0,
            // and status 0 to that reply ends the sequence with the success log.
            Device.Write(LinkDevice.Reply(0x09, 0xC5, 0));
            Assert.Equal(new byte[] { 12, 0, 0 }, Device.WaitFrame(0x09, 0x39).Payload);
            Device.Write(LinkDevice.Reply(0x09, 0x39, 0));
            Assert.True(m_link.Logged("信道号设置成功"));

            // The next period queries the status without a new pairing request.
            Device.Clear();
            // FramesUntil keeps every frame up to the 09/21 query, so the absence of 09/C5 is
            // checked over a whole period.
            var frames = Device.FramesUntil(0x09, 0x21, 8000);
            Assert.DoesNotContain(frames, f => f.CmdSet == 0x09 && f.CmdId == 0xC5);
        }
        finally
        {
            ConfigManager.Instance.SettingMode = 1;
        }
    }

    [Fact]
    public void ReplyParsing_SkipsNoiseAndBadFrames_AndWaitsForPartialOnes()
    {
        DataManager.Instance.ShutterReadValue = "--";
        DataManager.Instance.ISOReadValue = "--";
        // Builds an ISO read reply with status 0, so ISOReadValue shows each value once its frame
        // has been parsed.
        byte[] Iso(byte value) => LinkDevice.Reply(0x02, 0x2B, 0, value);
        byte[] BadShutter(Action<byte[]> spoil)
        {
            byte[] frame = LinkDevice.Reply(0x02, 0x29, new byte[] { 0 }.Concat(Shutter1000).ToArray());
            spoil(frame);
            return frame;
        }

        // The three noise bytes ahead of the first 0x55 are skipped.
        Device.Write(new byte[] { 0x01, 0x02, 0x03 }.Concat(Iso(7)).ToArray());
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "7"));

        // A 0x55 whose header CRC8 is wrong.
        Device.Write(BadShutter(f => f[3] ^= 0xFF).Concat(Iso(8)).ToArray());
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "8"));

        // A valid header whose Length is shorter than header and CRC.
        Device.Write(BadShutter(f => { f[1] = 12; f[3] = CRCCheck_VideoSerialPort.GetCRC8(f, 3); }).Concat(Iso(9)).ToArray());
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "9"));

        // A frame split over two writes waits for its rest.
        byte[] split = Iso(10);
        Device.Write(split[..6]);
        // The first six bytes alone must not be handled within 300 ms.
        Assert.False(WaitUntil(() => DataManager.Instance.ISOReadValue == "10", 300));
        Device.Write(split[6..]);
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "10"));

        // A wrong CRC16 drops that frame, and the next good one is handled.
        Device.Write(BadShutter(f => f[^1] ^= 0xFF).Concat(Iso(11)).ToArray());
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "11"));
        // The shutter frame with the bad CRC16 never reached its handler, so the value is still
        // "--".
        Assert.Equal("--", DataManager.Instance.ShutterReadValue);

        // A reply whose handler throws closes the port from the read thread; the next poll opens
        // it again and replies are read once more.
        Device.Clear();
        // A reply to 02/1E with no payload is what makes the handler throw.
        Device.Write(LinkDevice.Reply(0x02, 0x1E));
        // The port opening again shows as an I-frame request, the first frame after each open.
        Device.WaitFrame(0x01, 0x01);
        Device.Write(Iso(12));
        Assert.True(WaitUntil(() => DataManager.Instance.ISOReadValue == "12"));
    }
}
