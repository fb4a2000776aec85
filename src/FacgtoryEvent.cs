/// <summary>
/// Concrete event types, each fixing its id from EventDef in the base constructor and carrying its
/// payload in public fields. The poster fills those fields after construction; only
/// VideoSendSerialProtoEvent takes a payload value in its constructor.
/// </summary>
public class TimerTickEvent : BaseEvent
{
    public TimerTickEvent() : base(EventDef.TimerTick) { }
}
//实际收到串口传输数据的event
public class Video2025SerialDataEvent : BaseEvent
{
    public long Timestamp;
    public byte[] data;
    public Video2025SerialDataEvent() : base(EventDef.VideoSerialData) { }
}
public class VideoSendSerialProtoEvent : BaseEvent
{
    public int proto_id;
    public byte[] proto;
    public VideoSendSerialProtoEvent(int _protoid) : base(EventDef.VideoSendSerialProto)
    {
        proto_id = _protoid;
    }
}

/// <summary>请求I帧事件</summary>
public class RequestIFrameEvent : BaseEvent
{
    /// <summary>op = 0:请求I帧, 1:取消请求I帧</summary>
    public int op;
    public RequestIFrameEvent() : base(EventDef.RequestIFrame) { }
}

/// <summary>相机参数设置事件</summary>
public class CameraSettingEvent : BaseEvent
{
    /// <summary>op = 1:设置白平衡, 2:设置快门速度, 3:设置ISO, 4:设置模式, 5:设置视频码率, 10:设置图传接收频点, 11:设置图传接收带宽, 12:设置目标FPS</summary>
    public int op;
    public uint data;
    public CameraSettingEvent() : base(EventDef.CameraSetting) { }
}
