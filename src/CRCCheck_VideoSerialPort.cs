/// <summary>
/// Checksums of the video serial link: CRC8 over the header's first bytes, CRC16 over the whole
/// frame before its last two bytes. Both run reflected, with the link's own initial values and
/// no final xor.
/// </summary>
public class CRCCheck_VideoSerialPort
{
    private const byte CRC8_INIT = 0x77;
    private const byte CRC8_POLY = 0x8C;        // CRC-8/MAXIM 0x31 反射
    private const ushort CRC16_INIT = 0x3692;
    private const ushort CRC16_POLY = 0x8408;   // 0x1021 反射

    public static byte GetCRC8(byte[] data, int len)
    {
        byte crc = CRC8_INIT;
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x01) != 0 ? (byte)((crc >> 1) ^ CRC8_POLY) : (byte)(crc >> 1);
            }
        }
        return crc;
    }

    public static ushort GetCRC16(byte[] data, int len)
    {
        ushort crc = CRC16_INIT;
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x0001) != 0 ? (ushort)((crc >> 1) ^ CRC16_POLY) : (ushort)(crc >> 1);
            }
        }
        return crc;
    }
}
