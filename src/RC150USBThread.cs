/*
 * Manages a single USB video link. CheckUSBPort is polled to open the device when it appears and
 * to close it after a read error or removal. OpenUSBPort claims interface 0 and starts a
 * background read thread plus the native decode thread, and CloseUSBPort stops both and releases
 * the device. The read thread feeds each USB block to the native decoder and publishes connection
 * state and bitrate to DataManager. The flags shared across threads are volatile; the device
 * handles are static, and the instance is a lazily created singleton.
 */
using System;
using System.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;

public class RC150USBThread
{
    private static RC150USBThread m_Ins;
    public static RC150USBThread Instance
    {
        get
        {
            if (m_Ins == null)
            {
                // Double-checked locking: the second null test stops two threads that both saw
                // null from creating two instances.
                lock (m_lockSingleton)
                {
                    if (m_Ins == null)
                    {
                        m_Ins = new RC150USBThread();
                    }
                }
            }
            return m_Ins;
        }
    }

    /// <summary>
    /// lib usb 相关
    /// </summary>
    private const int VendorId = 0x2CA3; //厂商ID  
    private const int ProductId = 0x1020; //产品ID  

    private static UsbDevice usbDevice;
    private static UsbEndpointReader reader;
    /// <summary>
    /// 0x2800 is 10240 bytes, the most a single Read can return here.
    /// </summary>
    private byte[] buffer = new byte[0x2800];


    private static IUsbDevice wholeUsbDevice;
    private Thread _readThread;
    private volatile bool keepRead;
    private volatile bool readError;  // 读取线程遇到真正的错误标志
    private long _bytesInWindow;
    private DateTime _lastBitrateTime = DateTime.Now;

    /// <summary>
    /// USB主机端工作缓冲区:TC发来的数据在主机上的缓冲区
    /// </summary>
    private byte[] _workBuffer = new byte[1024 * 1024];

    /// <summary>
    /// 读取线程函数
    /// </summary>
    private void ReadThreadProc()
    {
        try
        {
            while (keepRead)
            {
                int bytesRead;
                // Each Read blocks for at most 5000 ms, which also bounds how long CloseUSBPort's
                // Join waits after keepRead is cleared.
                ErrorCode ec = reader.Read(buffer, 5000, out bytesRead);

                if (ec == ErrorCode.None)
                {
                    if (bytesRead > 0)
                    {
                        // The block is copied out because buffer is overwritten by the next Read.
                        byte[] rawData = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, rawData, 0, bytesRead);
                        OnDataReceive(rawData);
                        DataManager.Instance.tc_connected_status = true;
                        _bytesInWindow += bytesRead;
                        var now = DateTime.Now;
                        // 每1秒计算一次bps
                        if ((now - _lastBitrateTime).TotalSeconds >= 1)
                        {
                            // Measures the real window length rather than assuming one second; for
                            // example, 250000 bytes over 1.25 s gives 250000*8/1.25 = 1,600,000
                            // bps.
                            double sec = (now - _lastBitrateTime).TotalSeconds;
                            double bps = (_bytesInWindow * 8.0) / sec;
                            DataManager.Instance.VideoBitrateBps = (int)bps;
                            _bytesInWindow = 0;
                            _lastBitrateTime = now;
                        }
                    }
                    else
                    {
                        // bytesRead=0 可能是USB拔出瞬间，区分是否设备仍打开
                        if (usbDevice != null && usbDevice.IsOpen)
                        {
                            // 设备还打开着却读0字节，认为是USB异常
                            readError = true;
                            // Ending the loop lets CheckUSBPort see readError on its next poll,
                            // close the device and reopen it if it is still attached.
                            break;
                        }
                        else
                        {
                            // 设备已关闭但线程还在，说明是正常关闭流程
                            DataManager.Instance.tc_connected_status = false;
                            DataManager.Instance.VideoBitrateBps = 0;
                            _bytesInWindow = 0;
                        }
                    }
                }
                else if (ec == ErrorCode.IoTimedOut)
                {
                    // No data for 5 s marks the link disconnected but keeps reading, and the
                    // window restarts so idle time does not dilute the next bitrate.
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "读取数据超时");
                    DataManager.Instance.tc_connected_status = false;
                    DataManager.Instance.VideoBitrateBps = 0;
                    _bytesInWindow = 0;
                    _lastBitrateTime = DateTime.Now;
                }
                else
                {
                    // 其他USB错误，标记读取错误
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "读取数据失败: " + ec);
                    readError = true;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Debuger.Error(DebugLogEnum.GAMESERVICE, "读取图传USB设备失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, ex.StackTrace);
            readError = true;
        }
        // 读取线程退出（正常或异常），同步重置状态
        DataManager.Instance.tc_connected_status = false;
        DataManager.Instance.VideoBitrateBps = 0;
        _bytesInWindow = 0;
    }
    /// <summary>
    /// 轮询 USB 设备状态，处理异常拔插
    /// </summary>
    public void CheckUSBPort()
    {
        if (readError)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "读取图传USB设备失败,关闭USB设备");
            // Closing resets readError and m_isConnected, so the scan below can reopen the device
            // if it is still present.
            CloseUSBPort();
        }

        // 正常轮询
        foreach (var device in UsbDevice.AllDevices)
        {
            // The first device matching VID and PID ends the poll through the return, whether or
            // not opening succeeds.
            if (device.Vid == VendorId && device.Pid == ProductId)
            {
                // **双重保险**：如果 m_isConnected=false 但 usbDevice 不为 null，强制关闭
                if (!m_isConnected && usbDevice != null)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, $"检测到设备,但状态异常先关在开");
                    CloseUSBPort();
                }

                if (!m_isConnected)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, $"检测到设备,打开USB");
                    OpenUSBPort();
                }
                return;
            }
        }
        // 如果没找到设备但状态仍为连接，清理
        if (m_isConnected || usbDevice != null)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"轮询检测到USB设备已经拔出");
            CloseUSBPort();
        }
    }



    protected volatile bool m_isConnected = false;
    public void OpenUSBPort()
    {
        try
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"打开图传USB设备");
            // 先关掉旧USB
            if (usbDevice != null && usbDevice.IsOpen)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "USB设备已经打开,先关闭重开");
                CloseUSBPort();
            }
            foreach (var device in UsbDevice.AllDevices)
            {
                // 只打开 MI_00 接口（视频数据）
                if (device.Vid == VendorId && device.Pid == ProductId)
                {
					
					// Only an interface whose symbolic name contains MI_00, in either case, is
					// opened; Open assigns usbDevice through its out parameter, and the loop stops
					// at the first success.
					if ((device.SymbolicName.Contains("MI_00") || device.SymbolicName.Contains("mi_00")) && device.Open(out usbDevice))
					{
						break;
					}
                        

                }
            }
            // Leaves m_isConnected false, so the next poll tries again.
            if (usbDevice == null)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"未找到遥控器usb设备");
                return;
            }
            // 打开端点读取器
            reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01);

            // The cast yields null for devices that do not expose IUsbDevice; configuration and
            // interface claiming are then skipped.
            wholeUsbDevice = usbDevice as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                wholeUsbDevice.SetConfiguration(1);
                wholeUsbDevice.ClaimInterface(0);
            }

            // keepRead must be true before the thread starts or the loop exits at once; resetting
            // _lastBitrateTime makes the first window start at open time.
            keepRead = true;
            _lastBitrateTime = DateTime.Now;
            _readThread = new Thread(() => ReadThreadProc())
            {
                IsBackground = true
            };
            _readThread.Start();
            RC150.StartDecodeThread();
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"打开图传USB设备成功");
            // Set only after every step has succeeded; any exception above leaves it false.
            m_isConnected = true;
        }
        catch (Exception ex)
        {
            m_isConnected = false;
            Debuger.Error(DebugLogEnum.GAMESERVICE, $"打开图传USB设备失败");
            Debuger.Error(DebugLogEnum.GAMESERVICE, $"{ex.Message}");
            Debuger.Error(DebugLogEnum.GAMESERVICE, $"{ex.StackTrace}");
        }
    }

    public void CloseUSBPort()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "开始关闭图传USB设备");
        // Clearing keepRead lets the loop end once its current Read returns, which Join then waits
        // for.
        keepRead = false;
        readError = false;  // 重置错误标志，避免下次轮询时重复关闭
        if (_readThread != null && _readThread.IsAlive)
        {
            _readThread.Join();
        }
        _readThread = null;
        // Called even when no device was open, so the decoder stops on every close.
        RC150.EndDecodeThread();
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"关闭读取和解码线程");
        if (usbDevice == null)
        {
            m_isConnected = false;
            return;
        }

        if (!usbDevice.IsOpen)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"图传USB已经属于关闭状态，直接返回");
            m_isConnected = false;
            return;
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"关闭图传USB");

        try
        {
            if (usbDevice != null && usbDevice.IsOpen)
            {
                // 释放USB接口
                if (wholeUsbDevice != null)
                {
                    wholeUsbDevice.ReleaseInterface(0);
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "整个USB设备的接口已释放");
                }

                // 关闭 USB 设备
                usbDevice.Close();
                // UsbDevice.Exit is library-wide, not tied to this device, and runs only after
                // Close.
                UsbDevice.Exit();
                usbDevice = null;
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"usbDevice已关闭");
            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, $"关闭USB设备失败:{ex}");

        }
        // Set even when closing threw; usbDevice may then still be non-null, and the next
        // CheckUSBPort closes it again before reopening.
        m_isConnected = false;
    }

    public void OnQuitThread()
    {
        // The device and decode thread are stopped before RC150Release.
        CloseUSBPort();
        RC150.RC150Release();
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"线程退出，关闭USB设备");
    }


  

    /// <summary>
    /// Feeds a block to the native decoder in pieces: each call receives the unconsumed tail copied
    /// to the start of _workBuffer and returns how many bytes it used. For 3000 bytes consumed as
    /// 1200 and then 1800, there are two calls, at offsets 0 and 1200. A non-positive return or an
    /// exception drops the rest of the block.
    /// </summary>
    private void OnDataReceive(byte[] data)
    {
        if (data == null || data.Length == 0)
            return;

        int offset = 0;
        int remaining = data.Length;
        while (remaining > 0)
        {
            if (_workBuffer.Length < remaining)
            {
                _workBuffer = new byte[remaining];
            }
            Buffer.BlockCopy(data, offset, _workBuffer, 0, remaining);
            try
            {
                int processLength = RC150.OnRecvVideoStream(_workBuffer, remaining);
                if (processLength <= 0)
                {
                    Debuger.Error(DebugLogEnum.GAMESERVICE, "处理视频数据异常");
                    break;
                }
                offset += processLength;
                remaining -= processLength;
            }
            catch (Exception ex)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, string.Format("往dll传递数据异常:{0}", ex));
                break;
            }
        }
    }
    /// <summary>
    /// A static readonly field initialized with the type, so it exists before Instance first locks
    /// on it.
    /// </summary>
    private static readonly object m_lockSingleton = new object();
}
