/*
 * Drives the whole video path with a named pipe in place of the receiver. The test creates the
 * FIFO and streams two alternating 1280x720 patterns of three bytes a pixel into it at ten frames
 * a second. Along the way it watches the liveview_reset bit of the I-frame requests, the decoder's
 * current frame, and the connected flag and bitrate in DataManager. It then deletes and recreates
 * the FIFO to see the device closed and opened again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Live video and bitrate: the serial worker's tick finds the receiver (the FIFO that the libusb
/// stand-in lists) and opens it, as the program does.
/// </summary>
[Collection("Serial link")]
public class UsbVideoTests
{
    [DllImport("libc", SetLastError = true)] private static extern int mkfifo(string path, uint mode);

    /// <summary>
    /// Creating and deleting this file in the working folder is what makes the device appear and
    /// disappear.
    /// </summary>
    private const string Receiver = "usb-2ca3-1020";
    private const int Width = 1280, Height = 720, FrameBytes = Width * Height * 3;

    private readonly SerialLinkFixture m_link;
    private LinkDevice Device => m_link.Device;

    public UsbVideoTests(SerialLinkFixture link)
    {
        m_link = link;
        Device.Clear();
    }

    private static byte[] Pattern(int seed)
    {
        byte[] frame = new byte[FrameBytes];
        // Each byte is i % 251 + seed * 97 kept to 8 bits, so the two patterns differ at every
        // byte; byte 0, for example, is 0 in one and 97 in the other.
        for (int i = 0; i < frame.Length; i++)
            frame[i] = (byte)(i % 251 + seed * 97);
        return frame;
    }

    private static byte[] CurrentFrame()
    {
        IntPtr ptr = RC150.GetCurrentFrameInfo(out int width, out int height);
        // Null until the decoder holds a 1280x720 frame; after that the pixels are copied out at
        // three bytes each.
        if (ptr == IntPtr.Zero || width != Width || height != Height)
            return null;
        byte[] frame = new byte[FrameBytes];
        Marshal.Copy(ptr, frame, 0, FrameBytes);
        return frame;
    }

    /// <summary>Waits for the next I-frame request or cancel; liveview_reset is bit 5 of byte 5.</summary>
    private byte LiveviewReset() => (byte)((Device.WaitFrame(0x01, 0x01, 5000).Payload[5] >> 5) & 1);

    [Fact]
    public void Receiver_OpenedByTick_FeedsFramesAndBitrate_ClosedWhenGone_ReopenedWhenBack()
    {
        File.Delete(Receiver);
        try
        {
            // 0x1B6 is mode 0666 in octal.
            Assert.Equal(0, mkfifo(Receiver, 0x1B6));
            // Before any video arrives, the I-frame request has liveview_reset set.
            Assert.Equal(1, LiveviewReset());

            byte[][] patterns = { Pattern(0), Pattern(1) };
            byte[] last = null;
            long bitsWritten = 0;
            var writer = Task.Run(() =>
            {
                // Opening a FIFO for writing blocks until a reader has opened it, so frames start
                // only once the program has opened the receiver.
                using var fifo = new FileStream(Receiver, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                var started = DateTime.Now;
                // Writes at least two frames over at least 1.2 s, so more than a second of stream
                // has gone through by the time the writer ends.
                for (int n = 0; n < 2 || (DateTime.Now - started).TotalMilliseconds < 1200; n++)
                {
                    // Ten frames a second, as a camera streams them.
                    var due = started.AddMilliseconds(n * 100) - DateTime.Now;
                    if (due > TimeSpan.Zero)
                        Thread.Sleep(due);
                    last = patterns[n % 2];
                    fifo.Write(last, 0, last.Length);
                    bitsWritten += last.Length * 8L;
                }
            });

            // Once frames flow, the next request clears liveview_reset.
            Assert.Equal(0, LiveviewReset());
            Assert.NotNull(CurrentFrame());
            Assert.True(SerialLinkFixture.WaitUntil(() => DataManager.Instance.tc_connected_status));
            Assert.True(SerialLinkFixture.WaitUntil(() => DataManager.Instance.VideoBitrateBps > 0));
            Assert.True(writer.Wait(20000));
            // A whole second of the stream has been measured by now.
            Assert.InRange(DataManager.Instance.VideoBitrateBps, 1, bitsWritten);
            // The shown frame catches up to whichever pattern was written last.
            Assert.True(SerialLinkFixture.WaitUntil(() => CurrentFrame()?.AsSpan().SequenceEqual(last) == true));

            m_link.Logs.Clear();
            // Removing the FIFO makes reads fail; the two logs, the cleared connected flag and a
            // zero bitrate show that the device was closed.
            File.Delete(Receiver);
            Assert.True(m_link.Logged("读取数据失败"));
            Assert.True(m_link.Logged("usbDevice已关闭"));
            Assert.False(DataManager.Instance.tc_connected_status);
            Assert.Equal(0, DataManager.Instance.VideoBitrateBps);

            Device.Clear();
            Assert.Equal(0, mkfifo(Receiver, 0x1B6));
            // A new FIFO is opened again on a tick, which shows as liveview_reset being set once
            // more.
            Assert.Equal(1, LiveviewReset());
        }
        finally
        {
            // Leaves the device closed for the other tests.
            m_link.Logs.Clear();
            File.Delete(Receiver);
            // The result is ignored; this only waits up to 5 s for the close.
            m_link.Logged("usbDevice已关闭");
        }
    }
}
