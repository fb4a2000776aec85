/*
 * Dispatches events by integer id, storing handlers as multicast delegates in an array indexed by
 * id. PostEvent queues events from any thread and signals messageEvent. A consumer waits on
 * messageEvent, drains the queue with GetEvent until it returns null, and passes each event to
 * SendEvent. SendEvent invokes the handlers synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;



public class EventLoop
{
    public string name;
    public const int MAX_QUE_EVENT_NUM = 5000;
    object m_lock = new object();
    public Queue<BaseEvent> queEvent = new Queue<BaseEvent>();
    public AutoResetEvent messageEvent = new AutoResetEvent(false);
    /// <summary>
    /// Valid ids run from 0 to MaxEventID-1; a larger id throws IndexOutOfRangeException in
    /// AddEvent and RemoveEvent.
    /// </summary>
    protected Delegate[] m_funArr = new Delegate[EventDef.MaxEventID];

    #region public function

    public void AddEvent(int id, Delegate del)
    {            
        if (m_funArr[id] == null)
        {
            m_funArr[id] = del;
        }
        else
        {
            // Adding the same delegate twice makes it run twice for each event.
            m_funArr[id] = Delegate.Combine(m_funArr[id], del);
        }
    }

    public void RemoveEvent(int id, Delegate del)
    {
        if (m_funArr[id] != null)
        {
            // Delegate.Remove returns null once the last handler is gone, so the slot reads as
            // empty again.
            m_funArr[id] = Delegate.Remove(m_funArr[id], del);
        }
    }

    /// <summary>
    /// 添加事件队列，异步
    /// </summary>
    /// <param name="ev"></param>
    public void PostEvent(BaseEvent ev)
    {
        lock (m_lock)
        {
            // A full queue only logs errors; the event is still enqueued, so the count can pass
            // MAX_QUE_EVENT_NUM.
            if (queEvent.Count >= MAX_QUE_EVENT_NUM)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, "Queue is Full");
                Debuger.Error(DebugLogEnum.GAMESERVICE, "ev_id:" + ev.id.ToString());
            }
            queEvent.Enqueue(ev);
            // AutoResetEvent releases one waiter, and several posts before a wait collapse into
            // one signal, so the consumer has to drain until GetEvent returns null.
            messageEvent.Set();
        }
    }

    /// <summary>
    /// 取出事件队列内容
    /// </summary>
    /// <returns></returns>
    public BaseEvent GetEvent()
    {
        lock (m_lock)
        {

            if (queEvent.Count > 0)
            {
                return queEvent.Dequeue();
            }
        }
        // Null means the queue was empty at the moment of the call.
        return null;
    }

    /// <summary>
    /// 事件派发
    /// </summary>
    /// <param name="ev"></param>
    public void SendEvent(BaseEvent ev)
    {
        try
        {
            // A null event throws here inside the try, so it is caught and logged without an event
            // id.
            if (m_funArr[ev.id] != null)
            {
                // DynamicInvoke wraps handler exceptions in TargetInvocationException, which is
                // why the catch logs InnerException when present.
                m_funArr[ev.id].DynamicInvoke(ev);
            }
        }   
        catch (Exception e)
        {
            if (ev != null)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, "事件ID : " + ev.id.ToString());
            }
            Exception inner = e.InnerException ?? e;
            Debuger.Error(DebugLogEnum.GAMESERVICE, "错误原因 : " + inner.Message);
            Debuger.Error(DebugLogEnum.GAMESERVICE, inner.StackTrace);
        }
    }
    #endregion
}
