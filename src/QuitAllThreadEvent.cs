/// <summary>
/// Event with the QuitAllThread id; it carries no payload fields.
/// </summary>
public class QuitAllThreadEvent : BaseEvent
{
    public QuitAllThreadEvent() : base(EventDef.QuitAllThread) { }
}
