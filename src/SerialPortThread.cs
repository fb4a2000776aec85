/*
 * Owns one serial port and a background read thread, and passes each chunk of received bytes to
 * the virtual OnDataReceive for subclasses to parse. OnCheckDeviceNodes is meant to be polled. It
 * closes the port after a read failure or when the device query reports it gone, and reopens it as
 * COM plus the reported number at 921600 baud. OpenPort opens the port, runs InitPort, then starts
 * ReadThreadProc, and ClosePort stops that thread before closing. The endLoop and readError flags
 * link the read thread to the caller's thread, and SendProto closes the port on any write failure.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

public class SerialPortThread : WorkerThread
{
    protected SerialPort m_curPort;
    protected string curPortName;
    protected int port_num;
    protected bool m_isConnected;
    protected ThreadType m_threadtype;

    //接受线程是否退出线程的标志符
    private bool endLoop = false;

    private Thread _readThread;
    protected DateTime m_lastTime = DateTime.Now;
    protected DateTime m_sentTime = DateTime.Now;
    protected DateTime m_duipinTime = DateTime.Now;
    protected string threadName = "";
    /// <summary>
    /// Reused by every Read, so one chunk holds at most 10240 bytes.
    /// </summary>
    private byte[] buffer = new byte[1024*10];  // 10KB buffer
    /// <summary>
    /// Set by the read loop on an unexpected exception and cleared by ClosePort. OnCheckDeviceNodes
    /// checks it on its next poll.
    /// </summary>
    private bool readError = false;
    public SerialPortThread(EventLoop loop) : base(loop)
    {

    }

    public void OnQuitThread()
    {
        ClosePort();
        RC150USBThread.Instance.OnQuitThread();
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"{threadName} thread exit");
    }
    private void ReadThreadProc()
    {
        while (!endLoop)
        {
            if (m_curPort.IsOpen)
            {
                try
                {
                    // With ReadTimeout at 300 ms, this either returns what has arrived or throws
                    // TimeoutException, so endLoop is rechecked at least that often.
                    int bytesRead = m_curPort.Read(buffer, 0, buffer.Length);
                    // Copies exactly bytesRead bytes (e.g. 37 of 10240) into a fresh array, so the
                    // shared buffer can be refilled.
                    byte[] data = new byte[bytesRead];
                    System.Buffer.BlockCopy(buffer, 0, data, 0, bytesRead);
                    OnDataReceive(data);
                }
                catch (TimeoutException)
                {
                    // 忽略超时异常
                    continue;
                }
                catch (Exception ex)
                {
                    // 处理其他异常（例如串口拔出）
                    Debuger.Error(DebugLogEnum.GAMESERVICE, $"{threadName}串口读取异常:{ex.Message + ex.StackTrace}");
                    readError = true;
                    break; // 退出循环
                }
            }
        }
    }


    public void OnCheckDeviceNodes()
    {
        // A read error is only flagged by the read loop; the polling thread closes the port here.
        if (readError)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "读取串口失败,关闭串口");
            ClosePort();
        }
        int baudRate = 921600;
        // A result of 0 only logs and returns. A result of -1 closes an open port and never opens
        // one. Any other number is tried as a COM port.
        port_num = DeviceInfo.GetNewVideoSerialPort();
        if (port_num == 0)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"{threadName} 未获取到串口");
            return;
        }
        if (m_curPort!=null && m_curPort.IsOpen==true)
        {
            if (port_num == -1)
            {
                //已经打开,但是获取不到端口了,说明断开了连接
                ClosePort();
                return;
            }
        }
        else if(m_curPort != null && m_curPort.IsOpen == false && m_isConnected==true)
        {
            ClosePort();
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"轮询检测到串口已经拔出");
        }

        if (m_curPort==null || m_curPort.IsOpen==false)
        {
            if (port_num != -1)
            {
                OpenPort("COM" + port_num.ToString(), baudRate);
            }
        }
    }

    public void OpenPort(string portname, int baudrate)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"打开{threadName}串口:{portname}");
        // Closing first stops the old read thread, so at most one ReadThreadProc runs per
        // instance.
        if (m_curPort != null && m_curPort.IsOpen == true)
            ClosePort();
        try
        {
            m_curPort = new SerialPort(portname);
            m_curPort.BaudRate = baudrate;
            m_curPort.DataBits = 8;
            m_curPort.Parity = Parity.None;
            m_curPort.StopBits = StopBits.One;
            m_curPort.ReadTimeout = 300; // 设置超时，防止永久阻塞
            m_curPort.ReadBufferSize = 1024*10; // 10KB buffer
            m_curPort.WriteTimeout = 300;      // 写入超时
            m_curPort.Open();
            // 等待串口就绪
            Thread.Sleep(300);
            // Runs after the settle delay and before the read thread starts, so nothing is read
            // while a subclass sets the device up.
            InitPort();

            // Must be reset, because the earlier ClosePort left endLoop true, which would end the
            // new loop at once.
            endLoop = false;
             _readThread = new Thread(() => ReadThreadProc());
            _readThread.IsBackground = true;
            _readThread.Start();
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"打开{threadName}串口成功");
            m_isConnected = true;
            curPortName = m_curPort.PortName;
        }
        catch (Exception ex)
        {
            // m_isConnected stays false, so the next OnCheckDeviceNodes sees the port closed and
            // tries to open it again.
            m_isConnected = false;
            Debuger.Log(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Log(DebugLogEnum.GAMESERVICE, ex.StackTrace);
            Debuger.Log(DebugLogEnum.GAMESERVICE, "打开"+threadName+"串口失败");
        }
    }
    public virtual void InitPort()
    {
        
    }
    /// <summary>
    /// Called on the read thread. Chunks follow serial read boundaries, not message boundaries.
    /// </summary>
    public virtual void OnDataReceive(byte[] data)
    {
    }

    public void ClosePort()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"开始关闭{threadName}串口:{curPortName}函数调用");
        // The read loop must stop and be joined before the port is closed. Join waits at most
        // about one 300 ms read timeout. Called from the read thread itself (a failed reply or
        // write), it is not joined: the loop ends on endLoop once this returns.
        endLoop = true;
        readError=false;
        if (_readThread != null && _readThread.IsAlive && _readThread != Thread.CurrentThread)
        {
            _readThread.Join();
        }
        _readThread = null;
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"关闭接受回调线程");
        // With no port, or with one already closed, only m_isConnected is cleared.
        if (m_curPort == null)
        {
            m_isConnected = false;
            return;
        }
        if (m_curPort.IsOpen == false)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, $"串口已经属于关闭状态，直接返回");
            m_isConnected = false;
            return;
        }
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"关闭{threadName}串口:{curPortName}");   
        try
        {
            if (m_curPort.IsOpen==true)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"clear buff");
           
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"start close");
                m_curPort.Close();
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"end close,start dispose");

                m_curPort.Dispose();
                Debuger.Log(DebugLogEnum.GAMESERVICE, $"end  dispose");

            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, $"关闭{threadName}串口失败:{ex}");
        }
        m_isConnected = false;
    }


    /// <summary>
    /// Treats an exception, including the 300 ms WriteTimeout, or a write that takes over 500 ms as
    /// a dead link and closes the port.
    /// </summary>
    public void SendProto(byte[] package)
    {
        try
        {
            if (m_curPort!=null && m_curPort.IsOpen == true)
            {
                long startTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                m_curPort.Write(package, 0, package.Length);

            
                m_sentTime = DateTime.Now;
                long endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long elapsedTime = endTime - startTime; // 耗时毫秒
                if(elapsedTime>500)
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, $"write time：{elapsedTime}  close port");
                    // Thrown only to reach the catch below, which logs and closes the port.
                    throw new Exception();
                }
             }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, $"{threadName}串口写入失败:{ex}");
            ClosePort();
        }
    }
    
}
