/*
 * Keeps a process-wide registry of named EventLoop objects behind a lazily created singleton.
 * Building Instance registers the "video2025SerialPort" loop and hands it to a new
 * Video2025SerialPortThread. Video2025PortLoop looks up that same loop by name and caches it.
 * CreateEventLoop adds loops under m_lockDic and returns null for a name that is already present,
 * while GetEventLoop and GetAllEventLoop read the dictionary directly.
 */
using System.Collections.Generic;

public class ThreadPool
{
    private static ThreadPool m_ins;
    private static object m_lockNew = new object();

    public static ThreadPool Instance
    {
        get
        {
            // The outer test skips locking once the pool is built. The inner test stops two racing
            // threads from each constructing a pool.
            if(m_ins == null){
                lock(m_lockNew)
                {
                    if(m_ins == null)
                    {
                        m_ins = new ThreadPool();
                    }
                }
            }
            return m_ins;
        }
    }

    /// <summary>
    /// The lock and dictionary must exist before InitSerialThread, because that method calls
    /// CreateEventLoop.
    /// </summary>
    public ThreadPool()
    {
        m_lockDic = new object();
        m_dic = new Dictionary<string, EventLoop>();
        InitSerialThread();
    }

    private object m_lockDic;
    private Dictionary<string, EventLoop> m_dic;

    public Dictionary<string, EventLoop> GetAllEventLoop()
    {
        // Returns the live dictionary, not a copy.
        return m_dic;  
    }

    public void InitSerialThread()
    {//治具板串口
        EventLoop video2025Loop = CreateEventLoop("video2025SerialPort");
        video2025Loop.name = "video2025SerialPort";
        m_video2025SerialThread = new Video2025SerialPortThread(video2025Loop);
    }


    public EventLoop CreateEventLoop(string _name)
    {
        lock (m_lockDic)
        {
            if (m_dic.ContainsKey(_name))
            {
                return null;
            }
            EventLoop loop = new EventLoop();
            m_dic.Add(_name, loop);
            return loop;
        }
    }

    public EventLoop GetEventLoop(string _name)
    {
        // An unregistered name throws KeyNotFoundException instead of returning null.
        return m_dic[_name];
    }


    WorkerThread m_video2025SerialThread;
    private static object m_lockVideo2025PortLoop = new object();
    static EventLoop m_video2025PortLoop;
    public static EventLoop Video2025PortLoop
    {
        get
        {
            if (m_video2025PortLoop == null)
            {
                lock (m_lockVideo2025PortLoop)
                {
                    if (m_video2025PortLoop == null)
                    {
                        // Must match the name registered in InitSerialThread. The first access
                        // builds Instance, which creates this loop.
                        m_video2025PortLoop = ThreadPool.Instance.GetEventLoop("video2025SerialPort");
                    }
                }                
            }
            return m_video2025PortLoop;
        }
    }
}
