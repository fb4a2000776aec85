/*
 * Drives a framed serial link to the video device. It builds command frames (header with CRC8,
 * optional payload, trailing CRC16) for camera settings, I-frame requests, pings and pairing, and
 * it parses reply frames into log entries and DataManager values. WorkerProc binds event handlers
 * and native callbacks, initialises the RC150 decoder, then pumps the event loop, passing each
 * event to m_loop.SendEvent. OnDataReceive appends incoming bytes to m_cache under m_lockCache,
 * and SearchPackage consumes complete frames from its front, resynchronising on 0x55. OnTimerTick
 * paces periodic reports and, in setting mode 2, a pairing cycle whose progress is tracked in
 * isconnect.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ProductionTestCMD.NewVersion.Common.Function;

public partial class Video2025SerialPortThread : SerialPortThread {
    /// <summary>
    /// Count of valid bytes at the front of m_cache; SearchPackage and RelocateHeader shrink it as
    /// bytes are consumed, and it never exceeds m_cache.Length.
    /// </summary>
    private int  m_len;
    /// <summary>
    /// Receive buffer that starts at 10240 bytes; OnDataReceive replaces it with a larger array
    /// whenever an append would overflow it, and it never shrinks.
    /// </summary>
    private byte[] m_cache = new byte[10240];
    /// <summary>
    /// Guards m_cache and m_len while OnDataReceive appends bytes and runs SearchPackage.
    /// </summary>
    private object m_lockCache = new object();
    /// <summary>
    /// Set true when a channel-set reply (0x09/0x39) reports 0, and cleared when a status query
    /// reports a non-zero channel; while it is false, OnTimerTick re-sends the pairing request in
    /// setting mode 2.
    /// </summary>
    private bool isconnect = false;
    // Native code keeps the registered callbacks, so their delegates stay referenced here.
    private static readonly RC150.LogOutputDelegate m_logDelegate = logFunc;
    private static readonly RC150.RequestIFrameDelegate m_requestIFrameDelegate = RequestIFrameByDLL;
    private static readonly RC150.RequestCancelIFrameDelegate m_requestCancelIFrameDelegate = RequestCancelIFrameByDLL;


    /// <summary>
    /// Only tags the thread type and name; event handlers are bound later in WorkerProc.
    /// </summary>
    public Video2025SerialPortThread(EventLoop loop) :  base(loop) {
        m_threadtype = ThreadType.Video2025Port;
        threadName = "video2015";
    }

    /// <summary>
    /// Native log callback: LOG, WARNING and ERRORLOG go to the matching Debuger level, while SUCC
    /// and any other level are dropped; it always returns 0.
    /// </summary>
    public static int logFunc(LogLevel loglevel,string log) {
        switch (loglevel) {
            case LogLevel.LOG:
                Debuger.Log(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.WARNING:
                Debuger.Warning(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.ERRORLOG:
                Debuger.Error(DebugLogEnum.GAMESERVICE, log);
                break;
            case LogLevel.SUCC:
                break;
            default:
                break;
        }
        return 0;
    }
    protected override void WorkerProc() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "video 2025 Serial Port Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "Video2025 SerialPortThread线程ID：" + Common.GetCurrentThreadId().ToString());
        // Each handler is bound to its ThreadEvent id before the loop below starts pulling events.
        m_loop.AddEvent((int)ThreadEvent.Send_Video_2025_Port_Data, OnVideo2025SerialData);
        m_loop.AddEvent((int)ThreadEvent.Send_Video_Port_Data, OnVideoSendSerialProto);
        m_loop.AddEvent((int)ThreadEvent.Video_RqustIFrame, OnRequestIFrameEvent);
        m_loop.AddEvent((int)ThreadEvent.Video_Camera_Setting, OnCameraSetting);
        m_loop.AddEvent((int)ThreadEvent.Timer_Tick, OnTimerTick);

        RC150.RegisterLogOutput(m_logDelegate);
        // 注册I帧回调（DLL内部需要I帧时会调用此函数）
        RC150.RegisterRequestIFrame(m_requestIFrameDelegate);
        RC150.RegisterRequestCancelIFrame(m_requestCancelIFrameDelegate);

		// An init result other than 1 is only logged; the event loop below still runs either way.
		if (RC150.RC150Init() != 1) {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "初始化图传解码dll失败");
        } else {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "初始化图传解码成功");
        }

        BaseEvent e = null;
        bool exitFlag = true;
        // Blocks on messageEvent, then drains every queued event before waiting again. Thread_Quit
        // calls OnQuitThread and ends both loops. The empty catch swallows exceptions, so a
        // failing handler only abandons the current drain pass and the thread keeps waiting.
        while (exitFlag) {
            try {
                m_loop.messageEvent.WaitOne();
                while (true) {
                    e = m_loop.GetEvent();
                    if (e == null) {
                        break;
                    }
                    if (e.id == (int)ThreadEvent.Thread_Quit) {
                        OnQuitThread();
                        exitFlag = false;
                        break;
                    }
                    m_loop.SendEvent(e);
                }
            } catch { }
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoPortThread Exit");
    }
    /// <summary>
    /// Carries the DLL callbacks onto this thread: op 0 sends an I-frame request, op 1 cancels it,
    /// and other ops are ignored.
    /// </summary>
    private void OnRequestIFrameEvent(RequestIFrameEvent ev) {
        if (ev.op == 0) {
            RequestIFrame();
        } else if (ev.op == 1) {
            RequestCancelIFrame();
        }
    }

    /// <summary>
    /// Dispatches camera commands by op; an op matched by no branch is ignored. Set and read ops
    /// only send a request, and their results arrive later as frames handled in SearchPackage.
    /// </summary>
    private void OnCameraSetting(CameraSettingEvent ev) {
        if (ev.op == 0) {
            SetShutter(ev.data);
        } else if (ev.op == 1) {
            ReadShutter();
        } else if (ev.op == 2) {
            SetISO(ev.data);
        } else if (ev.op == 3) {
            ReadISO();
        } else if (ev.op == 4) {
            Ping();
        } else if (ev.op == 6) {  // 效果挡
            SetMode(ev.data);
        }else if (ev.op == 7) {  // 读取效果档
            ReadMode();
        } else if (ev.op == (int)VideoCameraSettingOp.START_RECORD_VIDEO) {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "开始录制");
            OnStartRecordVideo();
        } else if (ev.op == (int)VideoCameraSettingOp.STOP_RECORD_VIDEO) {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "结束录制");
            OnStopRecordVideo();
        }
    }

    private void OnStopRecordVideo() {
        // Reads GetRecordFlag first, so a stop is issued only while recording.
        bool recordFlag = RC150.GetRecordFlag();
        if (recordFlag) {
            RC150.StopRecord();
        }
    }

    private void OnStartRecordVideo() {
        // A start is issued only while not already recording; StartRecord receives 60.
        bool recordFlag = RC150.GetRecordFlag();
        if (!recordFlag) {
            RC150.StartRecord(60);
        }
    }

    private void Ping() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, String.Format("ping指令"));

        // Sends the nine ping_data bytes as set 0x00, id 0x00 to receiver type 1, id 0, giving a
        // frame of headSize + 2 + 9 bytes; a reply with the same set and id is logged by OnPing.
        ping_data pingData = new ping_data();
        pingData.data1 = 1;
        pingData.data2 = 2;
        pingData.data3 = 3;
        pingData.data4 = 4;
        pingData.data5 = 5;
        pingData.data6 = 6;
        pingData.data7 = 7;
        pingData.data8 = 8;
        pingData.data9 = 9;
        byte[] data = ProtoManager.StructToBytes(pingData);
        SendVideoProto(0x00, 0x00, 0, data, (ushort)(data.Length), 0x01, 0x00);
    }

    private void SetShutter(uint shutter) {
        // Always requests a reciprocal shutter (reciprocal = 1), so shutter is the denominator:
        // 250 means 1/250. integer_part is a 15-bit field and fits only values up to 32767; the
        // ushort cast already drops anything above 16 bits.
        Debuger.Log(DebugLogEnum.GAMESERVICE, String.Format("设置快门速度 {0}", shutter));

        var shutterParam = new camera_shutter_param();
        shutterParam.control_model = 1;
        shutterParam.reciprocal = 1;
        shutterParam.decimal_part = 0;
        shutterParam.integer_part = (ushort)shutter;
        shutterParam.shuttertype = 0;
        shutterParam.shutter_mode_flag = 0;
        shutterParam.shutter_value_flag = 0;
        shutterParam.shutter_type_flag = 0;
        byte[] data = ProtoManager.StructToBytes(shutterParam);
        SendVideoProto(0x02, 0x28, 0, data, (ushort)(data.Length), 0x01, 0x00);
    }
    private void ReadShutter() {
        // Read requests carry no payload, so the frame is only header plus CRC16; the reply goes
        // to OnRecvReadShutter.
        SendVideoProto(0x02, 0x29, 0, null, 0, 0x01, 0x00);
    }

    private void SetISO(uint iso) {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"设置 iso 数据：{iso}");
        var isoParam = new camera_iso_para();
        // Only the low byte of iso is kept: 300 becomes 44 (300 - 256). The reply on 0x02/0x2a is
        // logged by OnSetISORsp.
        isoParam.iso_para = (byte)iso;
        byte[] data = ProtoManager.StructToBytes(isoParam);

        SendVideoProto(0x02, 0x2a, 0, data, (ushort)(data.Length), 0x01, 0x00);
    }
    private void ReadISO() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"读取iso 数据");
        // The reply on 0x02/0x2b goes to OnRecvReadISO, which treats a one-byte payload as a
        // failure.
        SendVideoProto(0x02, 0x2b, 0, null, 0, 0x01, 0x00);
    }

    private void ReadMode() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"读取 档位数据 数据");
        SendVideoProto(0x02, 0x1f, 0, null, 0, 0x01, 0x00);
    }

    // 0 自动 1 手动
    private void SetMode(uint mode) {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"设置 档位数据 数据：{mode}");

        // Mode 0 maps to exposure_mode 1 and every other value maps to 4; OnReadModeRsp turns the
        // same 1 and 4 back into its two labels. scene_mode is always 0.
        camera_exposure_mode modeParam = default(camera_exposure_mode);
        modeParam.scene_mode = 0;
        if (mode == 0) {
            modeParam.exposure_mode = 1;
        } else {
            modeParam.exposure_mode = 4;
        }
        byte[] data = ProtoManager.StructToBytes(modeParam);

        SendVideoProto(0x02, 0x1e, 0, data, (ushort)(data.Length), 0x01, 0x00);
    }

    private void OnVideoSendSerialProto(VideoSendSerialProtoEvent ev) {
        // Only CMD_ID_SEND_CUSTOM_DATA is forwarded, framed for receiver type 0x17, id 3; other
        // proto ids are dropped. ev.proto must be non-null and short enough to keep the frame
        // within the 1023-byte Length field.
        if (ev.proto_id == DataManager.CMD_ID_SEND_CUSTOM_DATA) {
            SendVideoProto(0x09, (ushort)DataManager.CMD_ID_SEND_CUSTOM_DATA, 0, ev.proto, (ushort)(ev.proto.Length), 0x17, 0x03);
        }
    }

    public override void InitPort() {
        // Port setup for this device consists only of an I-frame request.
        RequestIFrame();
    }

    //请求I帧
    public void RequestIFrame() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "请求I帧**********************");
        special_ctrl specialCtrl = new special_ctrl();
        specialCtrl.mpde_sw = 0x01;
        specialCtrl.liveview_reset = 0x01;
        // check_sum is a fixed value paired with these flag settings. RequestCancelIFrame differs
        // only in liveview_reset and check_sum, so a change to any flag here means check_sum must
        // be revisited.
        specialCtrl.check_sum = 36;

        byte[] data = ProtoManager.StructToBytes(specialCtrl);
        SendVideoProto(0x01, (ushort)(DataManager.CMD_ID_REQUEST_IFRAME), 0, data, (ushort)(data.Length), 14, 0);
    }
    // DLL使用的请求I帧函数
    public static void RequestIFrameByDLL() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "DLL请求I帧**********************");
        // Static so the native callback needs no instance. It posts a RequestIFrameEvent with op 0
        // to Video2025PortLoop, and OnRequestIFrameEvent later calls RequestIFrame, so the serial
        // write happens where that loop is pumped and not inside the callback.
        RequestIFrameEvent e = new RequestIFrameEvent();
        e.op = 0;
        ThreadPool.Video2025PortLoop.PostEvent(e);
    }

    //取消I帧
    public void RequestCancelIFrame() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "取消i帧**********************");
        special_ctrl specialCtrl = new special_ctrl();
        specialCtrl.mpde_sw = 0x01;
        specialCtrl.liveview_reset = 0x00;
        specialCtrl.check_sum = 4;
        byte[] data = ProtoManager.StructToBytes(specialCtrl);

        SendVideoProto(0x01, (ushort)(DataManager.CMD_ID_REQUEST_IFRAME), 0, data, (ushort)(data.Length), 14, 0);
    }

    // DLL使用的取消I帧函数
    public static void RequestCancelIFrameByDLL() {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "DLL取消i帧**********************");
        // Same hand-off as RequestIFrameByDLL, but with op 1, which OnRequestIFrameEvent routes to
        // RequestCancelIFrame.
        RequestIFrameEvent e = new RequestIFrameEvent();
        e.op = 1;
        ThreadPool.Video2025PortLoop.PostEvent(e);
    }

    //上报机器人配对状态
    public  void QueryPairingStatus() {
        // Sent from OnTimerTick whenever more than 1000 ms have passed since its last slow tick:
        // two fixed payload bytes to receiver type 14, id 0.
        byte[] data = new byte[2];
        data[0] = 0x00;
        data[1] = 0x02;

        SendVideoProto(0x09, (ushort)DataManager.CMD_ID_QUERY_PairingStatus, 0, data, (ushort)(data.Length), 14, 0);
    }

    public void SendVideoProto(byte cmd_set, ushort cmdid, ushort seq, byte[] data, ushort sendlen, int recv_type, int recv_id) {
        // Frame layout is header (headSize bytes), optional payload, then a 2-byte CRC16. A 9-byte
        // payload gives headSize + 11 bytes; a null or empty payload gives headSize + 2.
        int headSize = Marshal.SizeOf(typeof(T_V1_HEADER));
        int proto_size = headSize + 2;
        if (data != null && sendlen > 0) {
            proto_size += sendlen;
        }

        byte[] protoArray = new byte[proto_size];
        Array.Clear(protoArray, 0, proto_size);

        T_V1_HEADER Proto = new T_V1_HEADER();
        Proto.sof = new T_V1_SOF_VERSION();

        Proto.sof.flag = 0x55;
        Proto.sof.v1 = new BRIREREL_PRO_VER_LEN_T();
        // Length counts the whole frame including the CRC, and the field is 10 bits wide. Callers
        // must keep headSize + sendlen + 2 at or below 1023, the same limit SearchPackage enforces
        // on receive.
        Proto.sof.v1.Length = (ushort)(proto_size);
        Proto.sof.v1.Version = 1;

        Proto.receiver = new BRIREREL_PRO_MOUDLE_T();
        // recv_type must fit 5 bits (0-31) and recv_id 3 bits (0-7); the byte cast keeps only the
        // low 8 bits before the setter sees them.
        Proto.receiver.Moudle_Type = (byte)(recv_type);
        Proto.receiver.Moudle_Id = (byte)(recv_id);

        Proto.sender = new BRIREREL_PRO_MOUDLE_T();
        // Sender identity is module type 10, id 5, within the 5-bit and 3-bit ranges of
        // BRIREREL_PRO_MOUDLE_T.
        Proto.sender.Moudle_Type = 10; //0x0a
        Proto.sender.Moudle_Id = 5;  //0x05

        Proto.cmd_type = new BRIREREL_PRO_CMD_TYPE_T();
        Proto.cmd_type.Cmd_Type = 0x00;
        // Cmd_Ack 2 marks the command as not needing a response, per the bit-field note in
        // BRIREREL_PRO_CMD_TYPE_T.
        Proto.cmd_type.Cmd_Ack = 0x02;
        Proto.cmd_type.Encrypt_Type = 0x00;

        Proto.cmd_set_id = new BRIREREL_PRO_CMD_T();
        Proto.cmd_set_id.Cmd_Set = cmd_set;
        Proto.cmd_set_id.Cmd_Id = cmdid;
        Proto.seqnum = seq;

        // The header CRC8 is taken over the serialised sof alone. On receive, SearchHeader checks
        // a CRC8 over the first 3 bytes against byte 3.
        byte[] headProto = ProtoManager.StructToBytes(Proto.sof);
        Proto.crc8 = CRCCheck_VideoSerialPort.GetCRC8(headProto, headProto.Length);
        // The header is serialised only after crc8 is set, so the CRC8 ends up in the outgoing
        // bytes.
        Array.Copy(ProtoManager.StructToBytes(Proto), protoArray, headSize);

        if (data != null && sendlen > 0) {
            Array.Copy(data, 0, protoArray, headSize, sendlen);
        }

        // CRC16 covers header and payload, and its two bytes go right after the payload, where
        // SearchPackage expects the low byte first.
        ushort crc16 = CRCCheck_VideoSerialPort.GetCRC16(protoArray, headSize + sendlen);

        byte[] crc16_buff = ProtoManager.StructToBytes(crc16);
        Array.Copy(crc16_buff, 0, protoArray, headSize + sendlen, crc16_buff.Length);

        SendProto(protoArray);
    }
    /// <summary>
    /// Raw pass-through: ev.data goes out unchanged, with no header or CRC added here.
    /// </summary>
    private void OnVideo2025SerialData(Video2025SerialDataEvent ev) {
        SendProto(ev.data);
    }

    //处理通讯数据
    public override void OnDataReceive(byte[] data) {
        try {
            // Each chunk is appended to m_cache, then SearchPackage consumes every complete frame
            // now present; a partial tail stays buffered for the next call.
            lock (m_lockCache)
            {
                // Bytes that arrive with no open port are discarded, and the buffer is left as it
                // is.
                if (m_curPort == null) {
                    return;
                }
                if (!m_curPort.IsOpen) {
                    return;
                }
                int newLen = m_len + data.Length;
                // Growth example: with capacity 10240, 10000 bytes buffered and a 500-byte chunk,
                // newLen is 10500 and the new capacity is max(20480, 10500) = 20480. A chunk that
                // needs more than double the capacity sizes the buffer to newLen exactly.
                if (newLen > m_cache.Length) {
                    int newCap = Math.Max(m_cache.Length * 2, newLen);
                    byte[] newCache = new byte[newCap];
                    Array.Copy(m_cache, 0, newCache, 0, m_len);
                    m_cache = newCache;
                    Debuger.Warning(DebugLogEnum.GAMESERVICE, $"串口缓冲区扩容至 {newCap} 字节");
                }
                Array.Copy(data, 0, m_cache, m_len, data.Length);
                m_len += data.Length;

                SearchPackage();
            }


        }
        catch (Exception ex) {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, $"{threadName}串口读取失败:{ex}");
            // Exceptions from SearchPackage and the reply handlers also land here. Timeouts,
            // matched by type or by a message ending in "has timed-out.", keep the buffered bytes
            // and the port; any other failure empties the buffer and closes the port.
            if (ex.GetType() == typeof(TimeoutException)) {
                return;
            }
            if (ex.Message.EndsWith("has timed-out.")) {
                return;
            }
            m_len = 0;
            ClosePort();
        }
    }

    //解析缓冲区中的通讯协议
    private void SearchPackage() {
        // Consumes frames from the front of m_cache until the data runs out. Each pass either
        // drops junk bytes, drops a bad or finished frame, or returns to wait for more bytes.
        int headSize = Marshal.SizeOf(typeof(T_V1_HEADER));

        while (true) {

            if (m_len < 0) {
                throw new Exception("SearchPackage m_index < 0");
            }
            // Returns when fewer than headSize + 2 bytes remain, which is the smallest possible
            // frame; the leftover bytes wait for the next OnDataReceive.
            if (m_len == 0) {
                return;
            }
            if (m_len < headSize + 2) {
                return;
            }

            // RelocateHeader drops at least one byte, up to the next 0x55, so the loop always
            // makes progress.
            if (m_cache[0] != 0x55) {
                RelocateHeader();
                continue;
            }

            // 解析包头协议
            T_V1_HEADER header = new T_V1_HEADER();
            // A 0x55 whose header CRC8 fails counts as a false start and is skipped the same way.
            if (!SearchHeader(ref header)) {
                RelocateHeader();
                continue;
            }

            int protoTotalLen = header.sof.v1.Length;
            // A Length below header plus CRC would make the payload length negative; the upper
            // bound keeps Length inside the 10-bit field of BRIREREL_PRO_VER_LEN_T.
            if (protoTotalLen < headSize + 2 || protoTotalLen > 1023) {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, $"协议Length异常: {protoTotalLen}，跳过");
                RelocateHeader();
                continue;
            }
            // The header is valid but the frame is incomplete, so nothing is consumed yet.
            if (m_len < protoTotalLen) {
                return;
            }
            // CRC16 runs over all bytes except the last two and must match them low byte first: a
            // CRC of 0xABCD needs 0xCD followed by 0xAB.
            ushort package_crc16 = CRCCheck_VideoSerialPort.GetCRC16(m_cache, protoTotalLen - 2);
            if ((package_crc16 & 0x00ff) == m_cache[protoTotalLen - 2] && ((package_crc16 >> 8) & 0x00ff) == m_cache[protoTotalLen - 1]) {
                // Payload is the frame minus the 11-byte header and 2-byte CRC, so a frame of
                // Length 20 carries 7 payload bytes starting at offset 11.
                int data_len = protoTotalLen - headSize - 2;
                byte[] dataArray = new byte[data_len];
                Array.Copy(m_cache, headSize, dataArray, 0, data_len);

                // Dispatch uses the (Cmd_Set, Cmd_Id) pair, and unknown pairs are consumed with no
                // action. Handlers that read proto_array[0] need at least one payload byte.
                int cmdid = header.cmd_set_id.Cmd_Id;
                int cmdset = header.cmd_set_id.Cmd_Set;

                if (cmdid == 0x00 && cmdset == 0x00) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"读取ping");
                    OnPing(dataArray);
                } else if (cmdid == 0x21 && cmdset == 0x09) {
                    OnRecvQueryMode(dataArray);
                } else if (cmdid == 0xC5 && cmdset == 0x09) {
                    OnRecvPairingSetFreqNum(dataArray);
                } else if (cmdid == 0x39 && cmdset == 0x09) {
                    // A result of 0 marks the link as connected, which stops OnTimerTick from
                    // re-sending the pairing request.
                    if (dataArray[0] == 0) {
                        Debuger.Log(DebugLogEnum.VIDEO2025, $"信道号设置成功");
                        isconnect = true;
                    } else if (dataArray[0] == 1) {
                        Debuger.Log(DebugLogEnum.VIDEO2025, $"信道号设置失败");
                    }
                } else if (cmdid == 0x28 && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"设置shutter req");
                } else if (cmdid == 0x29 && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"读取shutter req");
                    OnRecvReadShutter(dataArray);
                } else if (cmdid == 0x2A && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"设置iso req");
                    OnSetISORsp(dataArray);
                } else if (cmdid == 0x2B && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"读取iso req");
                    OnRecvReadISO(dataArray);
                } else if (cmdid == 0x1E && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"写档位rsp");
                    OnSetModeRsp(dataArray);
                } else if (cmdid == 0x1F && cmdset == 0x02) {
                    Debuger.Log(DebugLogEnum.VIDEO2025, $"读取档位rsp");
                    OnReadModeRsp(dataArray);
                }

            }

            // The frame is removed whether or not its CRC16 matched, so a corrupt frame costs its
            // whole claimed Length rather than one byte. Example: m_len 30 with a 20-byte frame
            // leaves 10 bytes, moved to offset 0.
            System.Array.Copy(m_cache, protoTotalLen, m_cache, 0, m_len - protoTotalLen);
            m_len -= protoTotalLen;
        }
    }

    private void OnSetModeRsp(byte[] proto_array) {
        // Payload byte 0 is the result: 0 means success and anything else means failure.
        if (proto_array[0] == 0) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"档位 设置成功");
        } else {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"档位 设置失败");
        }
    }
    private void OnReadModeRsp(byte[] proto_array) {
        var mode_val = (camera_exposure_mode_rsp)ProtoManager.BytesToStruct(proto_array, 0, typeof(camera_exposure_mode_rsp));
        // On ret_code 0, exposure_mode 1 or 4 becomes the label stored in DataManager, and any
        // other mode becomes an unknown label carrying the raw value. A non-zero ret_code stores a
        // failure string carrying the code.
        if (mode_val.ret_code == 0) {
            string modestr;
            if (mode_val.exposure_mode == 1) {
                modestr = "自动挡";
            } else if (mode_val.exposure_mode == 4) {
                modestr = "手动挡";
            } else {
                modestr = $"未知({mode_val.exposure_mode})";
            }
            DataManager.Instance.ModeReadValue = modestr;
            Debuger.Log(DebugLogEnum.VIDEO2025, $"档位 读取成功");
            Debuger.Log(DebugLogEnum.VIDEO2025, $"曝光模式 ：{mode_val.exposure_mode}  场景模式:{mode_val.scene_mode} ");
        } else {
            DataManager.Instance.ModeReadValue = $"失败({mode_val.ret_code})";
            Debuger.Log(DebugLogEnum.VIDEO2025, $"档位 读取失败 code:{mode_val.ret_code}");
        }
    }
    private void OnRecvReadShutter(byte[] proto_array) {
        var shutter_val = (camera_shutter_param_rsp)ProtoManager.BytesToStruct(proto_array, 0, typeof(camera_shutter_param_rsp));
        if (shutter_val.ret_code == 0) {
            string shutstr;
            // With reciprocal 1 the value is shown as a fraction, so integer_part 250 gives
            // "1/250". Otherwise the two parts are joined with a dot, so 2 and 5 give "2.5s".
            if (shutter_val.reciprocal == 1) {  // 分母
                shutstr = $"1/{shutter_val.integer_part}";
            } else { shutstr = $"{shutter_val.integer_part}.{shutter_val.decimal_part}s"; }
            DataManager.Instance.ShutterReadValue = shutstr;
            Debuger.Log(DebugLogEnum.VIDEO2025, $"shutter 读取成功");
            Debuger.Log(DebugLogEnum.VIDEO2025, $"当前快门 control_model：{shutter_val.control_model}  reciprocal:{shutter_val.reciprocal} integer_part:{shutter_val.integer_part} decimal_part:{shutter_val.decimal_part} shuttertype:{shutter_val.shuttertype} ");
        } else {
            DataManager.Instance.ShutterReadValue = $"失败({shutter_val.ret_code})";
            Debuger.Log(DebugLogEnum.VIDEO2025, $"shutter 读取失败 code:{shutter_val.ret_code}");
        }
    }

    private void OnSetISORsp(byte[] proto_array) {
        if (proto_array[0] == 0) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"iso 设置成功");
        } else {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"iso 设置失败");
        }
    }

    private void OnPing(byte[] proto_array) {
        Debuger.Log(DebugLogEnum.VIDEO2025, $"收到ping回包");
        // Only logs the nine echoed bytes; nothing is compared against the values Ping sent.
        var rspData = (ping_data_rsp)ProtoManager.BytesToStruct(proto_array, 0, typeof(ping_data_rsp));
        Debuger.Log(DebugLogEnum.VIDEO2025,
            $"data1={rspData.data1}, data2={rspData.data2}, data3={rspData.data3}, " +
            $"data4={rspData.data4}, data5={rspData.data5}, data6={rspData.data6}, " +
            $"data7={rspData.data7}, data8={rspData.data8}, data9={rspData.data9}");
    }

    private void OnRecvReadISO(byte[] proto_array) {
        // A one-byte payload is treated as a bare error reply, and anything longer is parsed as
        // camera_iso_para_rsp.
        if (proto_array.Length == 1) {
            DataManager.Instance.ISOReadValue = $"失败";
            Debuger.Log(DebugLogEnum.VIDEO2025, $"读取iso失败");
        } else {
            var iso_val = (camera_iso_para_rsp)ProtoManager.BytesToStruct(proto_array, 0, typeof(camera_iso_para_rsp));
            DataManager.Instance.ISOReadValue = iso_val.iso_para.ToString();
            Debuger.Log(DebugLogEnum.VIDEO2025, $"当前iso 值为  {iso_val.iso_para}");
        }
    }

    private void OnRecvPairingSetFreqNum(byte[] proto_array) {  // 写号对频的反应
        // Result byte: 0 succeeded and moves on to SetChannel, 1 means a previous pairing is still
        // in progress, 2 means a timeout, and anything else is a failure.
        if (proto_array[0] == 0) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"写号对频成功");
            SetChannel();
        } else if (proto_array[0] == 1) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"疯狂操作写好对频，上次没操作完  errorcode：{proto_array[0]}");
        } else if (proto_array[0] == 2) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"写号对频超时  errorcode：{proto_array[0]}");
        } else {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"写号对频失败  errorcode：{proto_array[0]}");
        }
    }

    //设置工作信道
    private void SetChannel() {
        // Sends type 12 with selcet_mode 0 on set 0x09, id 0x39; a reply of 0 sets isconnect
        // inside SearchPackage.
        sdr_config_info inspection = new();
        inspection.type = 12;
        inspection.selcet_mode = 0;
        Debuger.Log(DebugLogEnum.VIDEO2025, $"正赛 选择信道  信道号：{inspection.selcet_mode}");
        byte[] senderdata = ProtoManager.StructToBytes(inspection);

        SendVideoProto(0x09, 0x39, 0, senderdata, (ushort)(senderdata.Length), 0x0E, 0x00);
    }

    /// <summary>
    /// Pairing request on set 0x09, id 0xC5 with version 0 and a fixed machineid. OnTimerTick calls
    /// it every 3 seconds while isconnect is false, and OnRecvPairingSetFreqNum continues with
    /// SetChannel on success.
    /// </summary>
    private void DuiPin() {  // 写号对频的请求
        Debuger.Log(DebugLogEnum.VIDEO2025, $"写号对频 robotid:{1}");

        setting_freq_num freqNum = new setting_freq_num();
        freqNum.version = 0;

        uint machineid = 858993459;
        freqNum.machineid = machineid;
        Debuger.Log(DebugLogEnum.VIDEO2025, $"写号对频 value:{machineid.ToString()}");

        byte[] proto = ProtoManager.StructToBytes(freqNum);
        SendVideoProto(0x09, 0xC5, 0, proto, (ushort)(proto.Length), 0x0E, 0x00);
    }

    //查询新图传配置
    private void OnRecvQueryMode(byte[] proto_array) {
        // A one-byte reply means the query failed and leaves isconnect unchanged. Otherwise a
        // non-zero channel clears isconnect, so the next 3-second period pairs again.
        if (proto_array.Length == 1) {
            Debuger.Log(DebugLogEnum.VIDEO2025, $"新图传数据信息查询失败");
        } else {
            var QueData = (video2025_status)ProtoManager.BytesToStruct(proto_array, 0, typeof(video2025_status));
            Debuger.Log(DebugLogEnum.VIDEO2025, $"图传的通道为 {QueData.channel}");
            if (QueData.channel != 0) {
                Debuger.Log(DebugLogEnum.VIDEO2025, $"图传的通道不为1");
                isconnect = false;
            }
        }
    }
    /// <summary>
    /// Little-endian read: bytes 0x34 then 0x12 at index give 0x1234. index + 1 must lie inside
    /// data.
    /// </summary>
    public ushort GetUInt16(byte[] data, int index) {
        return (ushort)(data[index] + (data[index + 1] << 8));
    }

    /// <summary>
    /// Runs two independent paces. More than 1000 ms since m_lastTime triggers device-node checks
    /// (when SettingMode is non-zero), the USB check and the pairing-status report. In SettingMode
    /// 2, more than 3000 ms since m_duipinTime triggers the pairing step and a status query. Actual
    /// spacing depends on how often Timer_Tick arrives.
    /// </summary>
    public void OnTimerTick(TimerTickEvent ev) {
        var now = DateTime.Now;
        var ms = now - m_lastTime;
        if (ms.TotalMilliseconds > 1000) {
            m_lastTime = now;
            Debuger.Log(DebugLogEnum.GAMESERVICE, "serial port  tick");
            if (ConfigManager.Instance.SettingMode != 0) {
                OnCheckDeviceNodes();
            }
            RC150USBThread.Instance.CheckUSBPort();

            QueryPairingStatus();  // 上报状态
        }
        if (ConfigManager.Instance.SettingMode == 2) {
            if ((now - m_duipinTime).TotalMilliseconds > 3000) {
                Debuger.Log(DebugLogEnum.VIDEO2025, "查询图传状态");
                m_duipinTime = now;
                // Pairing is retried only while not connected, but the status query always goes
                // out, so a channel change can clear isconnect again.
                if (!isconnect) {
                    DuiPin();
                }

                QueryStatus();
            }
        }
    }

    private void QueryStatus() {
        // The reply on 0x09/0x21 is parsed by OnRecvQueryMode.
        SendVideoProto(0x09, 0x21, 0, null, 0, 0x0E, 0x00);
    }
    private void RelocateHeader() {
        // The scan starts at index 1, so the current first byte is always dropped. Example: bytes
        // 0x55, 0x12, 0x55 with m_len 20 give idx 2 and m_len 18. With no later 0x55, idx reaches
        // m_len and the buffer empties.
        int idx = 1;
        for (; idx < m_len; idx++) {
            if (m_cache[idx] == 0x55) {
                break;
            }
        }
        Array.Copy(m_cache, idx, m_cache, 0, m_len - idx);
        m_len -= idx;
    }
    //解析头
    private bool SearchHeader(ref T_V1_HEADER header) {
        if (m_cache[0] != 0x55) {
            return false;
        }

        // The CRC8 over bytes 0-2 must equal byte 3, and only on a match is the header struct read
        // from the buffer.
        byte sum = CRCCheck_VideoSerialPort.GetCRC8(m_cache, 3);
        if (sum == m_cache[3]) {
            header = (T_V1_HEADER)ProtoManager.BytesToStruct(m_cache, 0, typeof(T_V1_HEADER));
            return true;
        }
        return false;
    }
}

/// <summary>
/// Takes two bytes on the wire: innerData holds both values, and Length and Version are bit views
/// that take no space in the marshalled layout. With 10 bits, Length can describe frames of at most
/// 1023 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_VER_LEN_T {
    public ushort innerData;   // 2
    public ushort Length { get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 10); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 10); } }         //根据长度裁剪数据
    public ushort Version { get { return ProtoManager.GetBitValueFromUInt16(innerData, 10, 6); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 10, 6); } }       //版本 = 1
}


/// <summary>
/// One byte, split by the ranges passed to GetBitValue: Moudle_Type in bits 0-4 (0-31) and
/// Moudle_Id in bits 5-7 (0-7).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_MOUDLE_T {
    private byte innerData;
    public byte Moudle_Type { get { return ProtoManager.GetBitValue(innerData, 0, 5); } set { ProtoManager.SetBitValue(ref innerData, value, 0, 5); } }
    public byte Moudle_Id { get { return ProtoManager.GetBitValue(innerData, 5, 3); } set { ProtoManager.SetBitValue(ref innerData, value, 5, 3); } }
}

/// <summary>
/// Two bytes: Cmd_Set in the low 8 bits and Cmd_Id in the high 8, so both are limited to 0-255
/// despite their ushort type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_T {
    public ushort innerData;
    public ushort Cmd_Set { get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 8); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 8); } }         //对象子系统代号
    public ushort Cmd_Id { get { return ProtoManager.GetBitValueFromUInt16(innerData, 8, 8); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 8, 8); } }		//命令代号
}

/// <summary>
/// One byte of flags; SendVideoProto sets Cmd_Type 0, Cmd_Ack 2 and Encrypt_Type 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct BRIREREL_PRO_CMD_TYPE_T {
    private byte innerData;
    public byte Encrypt_Type { get { return ProtoManager.GetBitValue(innerData, 0, 4); } set { ProtoManager.SetBitValue(ref innerData, value, 0, 4); } }     //接收端是否需要加密为了使用0，3bit,CMD_ACK设为2，传输性能下降，可忽略。
    public byte Reserve { get { return ProtoManager.GetBitValue(innerData, 4, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 4, 1); } }
    public byte Cmd_Ack { get { return ProtoManager.GetBitValue(innerData, 5, 2); } set { ProtoManager.SetBitValue(ref innerData, value, 5, 2); } }            //命令响应标识 2 不需要响应
    public byte Cmd_Type { get { return ProtoManager.GetBitValue(innerData, 7, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); } }          //命令类型 0命令 1响应
}

/// <summary>
/// Marshals to 10 bytes in field order (4+1+1+1+2+1). The bit properties only view innerData, the
/// sixth byte, and take no space even though they are declared after check_sum.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct special_ctrl {
    public uint camera_control; // 4
    public byte gimbal_control; // 1
    public byte innerData;
    public byte connect_state; // 1
    public ushort ccamera_ctrl_data; // 2
    public byte check_sum;      //1
    public byte flght_control { get { return ProtoManager.GetBitValue(innerData, 0, 2); } set { ProtoManager.SetBitValue(ref innerData, value, 0, 2); } }  //0
    public byte mpde_sw { get { return ProtoManager.GetBitValue(innerData, 2, 3); } set { ProtoManager.SetBitValue(ref innerData, value, 2, 3); } }//3
    public byte liveview_reset { get { return ProtoManager.GetBitValue(innerData, 5, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 5, 1); } }//1
    public byte liveview_channel_1_reset { get { return ProtoManager.GetBitValue(innerData, 6, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 6, 1); } }//1
    public byte liveview_channel_2_reset { get { return ProtoManager.GetBitValue(innerData, 7, 1); } set { ProtoManager.SetBitValue(ref innerData, value, 7, 1); } }
}

/// <summary>
/// Takes seven bytes on the wire: control_model, innerData (15-bit integer_part with the reciprocal
/// flag in the top bit), decimal_part, shuttertype, then innerData2 with three flag bits above a
/// 13-bit reserved field. innerData2 is private but is still marshalled.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct camera_shutter_param {
    public byte control_model;   // 1
    public ushort innerData;
    public ushort integer_part { get { return ProtoManager.GetBitValueFromUInt16(innerData, 0, 15); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 15); } }   // 2
    public ushort reciprocal { get { return ProtoManager.GetBitValueFromUInt16(innerData, 15, 1); } set { ProtoManager.SetBitValueFromUInt16(ref innerData, value, 15, 1); } }
    public byte decimal_part;    // 1
    public byte shuttertype;     // 1
    private ushort innerData2;
    public ushort reserved { get { return ProtoManager.GetBitValueFromUInt16(innerData2, 0, 13); } set { ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 0, 13); } }
    public ushort shutter_type_flag { get { return ProtoManager.GetBitValueFromUInt16(innerData2, 13, 1); } set { ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 13, 1); } }   //2
    public ushort shutter_value_flag { get { return ProtoManager.GetBitValueFromUInt16(innerData2, 14, 1); } set { ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 14, 1); } }   //2
    public ushort shutter_mode_flag { get { return ProtoManager.GetBitValueFromUInt16(innerData2, 15, 1); } set { ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 15, 1); } }   //2
}

/// <summary>
/// Ping payload, filled 1..9 by Ping.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ping_data {
    public byte data1;
    public byte data2;
    public byte data3;
    public byte data4;
    public byte data5;
    public byte data6;
    public byte data7;
    public byte data8;
    public byte data9;
}

/// <summary>
/// Same nine-byte shape as ping_data, used by OnPing to read the ping reply.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ping_data_rsp {
    public byte data1;
    public byte data2;
    public byte data3;
    public byte data4;
    public byte data5;
    public byte data6;
    public byte data7;
    public byte data8;
    public byte data9;
}
