using System.Runtime.InteropServices;

namespace ProductionTestCMD.NewVersion.Common.Function
{
    /// <summary>
    /// 扩展的功能：基于Reborn武预协议的协议头V1
    /// </summary>
    /// Reborn武预协议@v1
    /// 
    /// 现在目前协议头V1的大小为13字节
    /// 也就是后续的传输效率会降低
    /// 

    /// <summary>
    /// 协议版本1
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack =1)]
    public struct T_V1_SOF_VERSION
    {
        /// <summary>
        /// 标志：协议V1
        /// </summary>
        public byte flag;
        /// <summary>
        /// 实际数据长度（实际数据包长=1+V1.len+2CRC16）
        /// </summary>
        public BRIREREL_PRO_VER_LEN_T v1;
    }

    /// <summary>
    /// 协议头V1
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct T_V1_HEADER
    {
        /// <summary>
        /// 协议版本
        /// </summary>
        public T_V1_SOF_VERSION sof;
        /// <summary>
        /// 协议CRC8校验：体现在协议头中 （CRC-8/MAXIM）
        /// 以保存数据完整性
        /// </summary>
        public byte crc8;
        /// <summary>
        /// 发送方模块
        /// </summary>
        public BRIREREL_PRO_MOUDLE_T sender;
        /// <summary>
        /// 接收方模块
        /// </summary>
        public BRIREREL_PRO_MOUDLE_T receiver;
        /// <summary>
        /// 包序列号（包序列）
        /// 
        /// 这个数据主要是用于防止误处理数据
        /// </summary>
        public ushort seqnum;
        /// <summary>
        /// 指令类型
        /// </summary>
        public BRIREREL_PRO_CMD_TYPE_T cmd_type;
        /// <summary>
        /// 数据类型
        /// </summary>
        public BRIREREL_PRO_CMD_T cmd_set_id;
    }

    /// <summary>
    /// 成像控制相关的结构体
    /// </summary>
    //应该是和嵌入式程序通信的一个协议结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct camera_exposure_mode
    {
        public byte exposure_mode;
        public sbyte scene_mode;
    }

    /// <summary>
    /// The response is the request with a leading ret_code byte, so each field sits one byte
    /// further on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct camera_exposure_mode_rsp
    {
        public byte ret_code;
        public byte exposure_mode;
        public sbyte scene_mode;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct camera_iso_para
    {
        public byte iso_para;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct camera_iso_para_rsp
    {
        public byte ret_code;
        public byte iso_para;
    }
}
