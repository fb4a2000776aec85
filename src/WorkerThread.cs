/*
 * Base class that starts a background thread running the overridable WorkerProc as soon as it is
 * constructed.
 */
using System.Windows;
using System.Threading;

public class WorkerThread
{
    protected EventLoop m_loop = null;
    protected Thread m_thread = null;

    protected WorkerThread(EventLoop loop)
    {
        m_loop = loop;
        InitThread();
    }
    public void ExitThreadAsync()
    {
        QuitAllThreadEvent e = new QuitAllThreadEvent();
        // Only posts a quit event to the loop and returns without waiting for the thread.
        m_loop.PostEvent(e);
    }

    protected virtual void WorkerProc()
    {
    }

    protected void InitThread()
    {
        m_thread = new Thread(WorkerProc);
        m_thread.IsBackground = true;
        m_thread.Start();
    }
}
