/*
 * Mirrors the camera's reply packet for exposure and frame-rate settings as an 8-byte struct.
 * Sequential layout with Pack = 1 keeps ret_code, control_model, the first 16-bit word,
 * decimal_part, shuttertype and the second 16-bit word at consecutive offsets with no padding. The
 * two private ushort words carry packed bit fields. The public properties read or write those
 * slices through ProtoManager, passing the start bit and bit width given in the field comments.
 */
using System.Runtime.InteropServices;

/// <summary>
/// 相机应答曝光帧率数据包体
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct camera_shutter_param_rsp
{
    /// <summary>
    /// 结果标志, 0xFF-错误，0-正确
    /// </summary>
    public byte ret_code;
    /// <summary>
    /// 曝光应答数据类型, 0-u16_10bit分数, 1-u16整数, 4-u16_3bit整数， 5-u16_05bit整数
    /// </summary>
    public byte control_model;
    /// <summary>
    /// [0:15](u16)曝光整数部分值
    /// [15:1](u8:1)是否倒数, 1-倒数，0-非倒数
    /// </summary>
    private ushort innerData;
    /// <summary>
    /// Low 15 bits of innerData, so values range 0–32767; it shares the word with reciprocal at bit
    /// 15.
    /// </summary>
    public ushort integer_part {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData, 0, 15);
        }
        set
        {
            // Setters pass innerData by ref, so they change only this struct instance; setting a
            // property on a copy leaves the original untouched.
            ProtoManager.SetBitValueFromUInt16(ref innerData, value, 0, 15);
        }
    }
    public ushort  reciprocal {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData, 15, 1);
        }
        set
        {
            ProtoManager.SetBitValueFromUInt16(ref innerData, value, 15, 1);
        }
    }
    /// <summary>
    /// 曝光模式类型，保留，默认为10BIT小数
    /// </summary>
    public byte decimal_part;
    /// <summary>
    /// 曝光参数解析类型, (1bit)0-u16_10bit分数, 1-u16整数, 2-u16_3bit整数, 3-u16_1bit整数
    /// </summary>
    public byte shuttertype;
    /// <summary>
    /// [0:13](u13)保留
    /// [13:1](u1)曝光类型是否返回, 1-返回，0-不返回
    /// [14:1](u1)曝光值是否返回, 1-返回，0-不返回
    /// [15:1](u1)曝光模式是否返回,  1-返回，0-不返回
    /// </summary>
    private ushort innerData2;
    /// <summary>
    /// Bits 0–12 of innerData2; the three flag properties below take bits 13, 14 and 15 of the same
    /// word.
    /// </summary>
    public ushort reserved
    {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData2, 0, 13);
        }
        set
        {
            ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 0, 13);
        }
    }
    public ushort shutter_type_flag
    {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData2, 13, 1);
        }
        set
        {
            ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 13, 1);
        }
    }
    public ushort shutter_value_flag
    {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData2, 14, 1);
        }
        set
        {
            ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 14, 1);
        }
    }
    public ushort shutter_mode_flag
    {
        get
        {
            return ProtoManager.GetBitValueFromUInt16(innerData2, 15, 1);
        }
        set
        {
            ProtoManager.SetBitValueFromUInt16(ref innerData2, value, 15, 1);
        }
    }
}
