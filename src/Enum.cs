using System.Runtime.InteropServices;

//中间界面
//使用枚举类型来避免一些错误
public enum ThreadType
{   
    /// <summary>
    /// Each worker thread kind is one member here; Count must stay last so it equals the number of
    /// real kinds and can size arrays indexed by this enum.
    /// </summary>
    Video2025Port,//视频接口
    Count
}

/// <summary>
/// log等级
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Ordered by severity, so a value can be compared to a threshold; SUCC is lowest at 0.
    /// </summary>
    SUCC = 0,
    LOG = 1,
    WARNING = 2,
    ERRORLOG = 3
}

/// <summary>
/// 日志类型
/// </summary>
public enum LogType
{
    /// <summary>
    /// The numbering runs opposite to LogLevel (Error is 0 here, ERRORLOG is 3 there), so the two
    /// enums must not be cast into each other.
    /// </summary>
    Error = 0,
    Warning = 1,
    Log = 2,
}

//中间程序
/// <summary>
/// //定制化配置信息
/// </summary>
/// 
/// 
/// 由于C#编译器在处理不同平台（如ARM架构）时，自动对齐规则与嵌入式系统不同，导致结构体布局不一致。嵌入式工具使用紧凑布局（无填充）
/// 
/// 添加 [StructLayout(LayoutKind.Sequential, Pack = 1)]，确保 C# 结构体 1 字节对齐（消除填充）。
/// 这样 sizeof(sdr_config_info) 应是 3，与 uint8_t + uint16_t 对齐。
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct sdr_config_info
{
    public byte type;           //选择类型1字节
    /// <summary>
    /// With Pack = 1 this field starts at offset 1 with no padding, giving 3 bytes in total;
    /// without it the field would move to offset 2 and the size would become 4.
    /// </summary>
    public ushort selcet_mode;    //细化模式2字节
}

/// <summary>
// 频点设置的结构体
/// </summary>

/// 
/// 由于C#编译器在处理不同平台（如ARM架构）时，自动对齐规则与嵌入式系统不同，导致结构体布局不一致。嵌入式工具使用紧凑布局（无填充）
/// 
/// 添加 [StructLayout(LayoutKind.Sequential, Pack = 1)]，确保 C# 结构体 1 字节对齐（消除填充）。
/// 这样 sizeof(setting_freq_num) 应是 5，与 uint8_t + uint32_t 对齐。
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct setting_freq_num
{
    public byte version;   //上层分配ID，决定上位机的配对方式
    /// <summary>
    /// Packed, so this field sits at offset 1 and the struct is 5 bytes; default alignment would
    /// make it 8.
    /// </summary>
    public uint machineid;//飞行器ID，完成设备唯一1ID
}

// 定义video2025_status结构体
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct video2025_status
{
    public byte ret_code;             // 操作状态码
    public byte connection_status;    // 连接状态
    public byte pair_mode;            // 对频模式
    public byte channel;              // 当前频道
    public byte bandwidth;            // 当前带宽
    /// <summary>
    /// Starts at offset 5 because of Pack = 1; the struct is 9 bytes in total.
    /// </summary>
    public ushort freq;               // 当前频率
    public ushort reserved;           // 保留字段
}

/// <summary>
/// Handler ids WorkerProc registers; each takes the EventDef id of the event posted for it.
/// </summary>
public enum ThreadEvent
{
    Timer_Tick = EventDef.TimerTick,
    Send_Video_2025_Port_Data = EventDef.VideoSerialData,
    Send_Video_Port_Data = EventDef.VideoSendSerialProto,
    Video_RqustIFrame = EventDef.RequestIFrame,
    Video_Camera_Setting = EventDef.CameraSetting,
    Thread_Quit = EventDef.QuitAllThread
}

/// <summary>
/// CameraSettingEvent ops for recording, as MainWindow posts them.
/// </summary>
public enum VideoCameraSettingOp
{
    START_RECORD_VIDEO = 8,   //开始录制
    STOP_RECORD_VIDEO = 9     //结束录制
}
