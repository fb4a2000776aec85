/*
 * Checks a sample frame whose byte 3 is the CRC8 of its first three bytes and whose last two bytes
 * hold the CRC16, low byte first.
 */
using Xunit;

public class CRCCheckTests
{
    [Fact]
    public void Checksums_GiveTheLinksCheckValues_OverTheFirstLenBytes()
    {
        byte[] frame = { 0x55, 0x0E, 0x04, 0x66, 0x2A, 0x28, 0xDE, 0x2F, 0x40, 0x00, 0x4F, 0x01, 0x54, 0xC8 };
        Assert.Equal(0x66, CRCCheck_VideoSerialPort.GetCRC8(frame, 3));
        Assert.Equal(0xC854, CRCCheck_VideoSerialPort.GetCRC16(frame, 12));
    }
}
