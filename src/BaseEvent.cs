/// <summary>
/// Base for queued events; carries the integer id that EventLoop uses to pick handlers.
/// </summary>
public abstract class BaseEvent
{
    public readonly int id;
    public BaseEvent(int _id)
    {
        id = _id;
    }
}
