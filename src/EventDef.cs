/// <summary>
/// Integer event ids; each must stay below MaxEventID, because EventLoop sizes its handler array
/// with that value and indexes it by id.
/// </summary>
public class EventDef
{
    public const int TimerTick = 1;    //时间轴的信号    
    public const int VideoSerialData = 102;
    public const int VideoSendSerialProto = 106;
    /// <summary>请求I帧命令事件</summary>
    public const int RequestIFrame = 112;
    /// <summary>相机参数设置命令事件</summary>
    public const int CameraSetting = 114;
    public const int QuitAllThread = 1000;     //结束所有线程
    public const int MaxEventID = 2999;     //事件定义的最大值
}
