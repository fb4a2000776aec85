/// <summary>
/// Shared singleton holding USB video link status and camera readback strings, written by the USB
/// read thread and read elsewhere. Video2025Rate guards its backing value with a lock, while the
/// bitrate and readback strings use volatile fields and the connection flag is a plain field.
/// </summary>
public class DataManager
{
    private static DataManager m_Ins;
    public static DataManager Instance
    {
        get
        {
            if (m_Ins == null)
            {
                m_Ins = new DataManager();

            }
            return m_Ins;
        }
    }

    // ===== 缩放包协议命令ID定义 =====
    /// <summary>下发自定义数据控制命令 (0x63)</summary>
    public static int CMD_ID_SEND_CUSTOM_DATA = 0x63;
    /// <summary>请求I帧命令 (0x01)</summary>
    public static int CMD_ID_REQUEST_IFRAME = 0x01;
    public static int CMD_ID_QUERY_PairingStatus = 0x55;

    // ===== 图传USB状态数据 =====
    private uint cur_rate = 0;
    /// <summary>
    /// Guards cur_rate; it is only touched inside Video2025Rate.
    /// </summary>
    private readonly object _cur_rate_lock = new object();
    /// <summary>视频流码率（bps），由USB读取线程实时更新，0表示无数据</summary>
    public volatile int VideoBitrateBps = 0;
    /// <summary>图传USB连接状态</summary>
    public bool tc_connected_status = false;

    // ===== 相机参数读取值 =====
    /// <summary>快门速度读取值</summary>
    public volatile string ShutterReadValue = "--";
    /// <summary>ISO增益读取值</summary>
    public volatile string ISOReadValue = "--";
    /// <summary>模式读取值</summary>
    public volatile string ModeReadValue = "--";

    /// <summary>
    /// Every get and every set takes _cur_rate_lock before touching cur_rate.
    /// </summary>
    public uint Video2025Rate
    {
        get
        {
            lock (_cur_rate_lock)
            {
                return cur_rate;
            }
        }
        set
        {
            lock (_cur_rate_lock)
            {
                cur_rate = value;
            }
        }


    }
}
