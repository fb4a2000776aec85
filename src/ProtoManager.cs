/*
 * Static helpers that convert between marshalable structs and byte arrays, and that read or write
 * bit fields inside bytes and 16-bit values. Each conversion copies through a temporary unmanaged
 * buffer from Marshal.AllocHGlobal, which is freed before the method returns. The singleton
 * instance holds no state of its own.
 */
using System;
using System.Runtime.InteropServices;
public class ProtoManager
{
    private static ProtoManager m_instance;
    private ProtoManager()
    {
    }

    public static ProtoManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new ProtoManager();
            }
            return m_instance;
        }
    }

    /// <summary>
    /// Returns null for null input; the byte layout follows the struct's marshaling attributes, not
    /// its managed layout.
    /// </summary>
    public static byte[] StructToBytes(object structObj)
    {
        if (structObj == null) return null;
        //得到结构体的大小
        int size = Marshal.SizeOf(structObj);
        //创建byte数组
        byte[] bytes = new byte[size];
        //分配结构体大小的内存空间
        IntPtr structPtr = Marshal.AllocHGlobal(size);
        //将结构体拷到分配好的内存空间
        Marshal.StructureToPtr(structObj, structPtr, false);
        //从内存空间拷到byte数组
        Marshal.Copy(structPtr, bytes, 0, size);
        //释放内存空间
        Marshal.FreeHGlobal(structPtr);
        //返回byte数组
        return bytes;
    }

    public static object BytesToStruct(byte[] bytes, int startIndex, Type type)
    {
        //得到结构体的大小
        int size = Marshal.SizeOf(type);
        //byte数组长度小于结构体的大小
        if (size > bytes.Length - startIndex)
        {
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, startIndex, structPtr, bytes.Length - startIndex);
            object szStruct = Marshal.PtrToStructure(structPtr, type);
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return szStruct;
        }
        //创建结构体大小的内存空间
        IntPtr structPtr1 = Marshal.AllocHGlobal(size);
        //将byte数组拷到分配好的内存空间
        Marshal.Copy(bytes, startIndex, structPtr1, size);
        //将内存空间转换为目标结构体
        object structObj = Marshal.PtrToStructure(structPtr1, type);
        //释放内存空间
        Marshal.FreeHGlobal(structPtr1);
        //返回结构体
        return structObj;
    }
    /// <summary>
    /// Builds a mask of bitLen ones, shifts the source right, then masks. For source 0xB4, index 2
    /// and length 3: the mask is 0b111, 0xB4&gt;&gt;2 is 0b101101, and the result is 0b101, which
    /// is 5.
    /// </summary>
    public static byte GetBitValue(byte srcValue, byte bitIndex, byte bitLen)
    {
        byte tempValue = 0x01;
        int i;
        for (i = 0; i < bitLen - 1; i++)
        {
            tempValue <<= 1;
            tempValue += 0x01;
        }
        tempValue = (byte)(srcValue >> bitIndex & tempValue);
        return tempValue;
    }
    /// <summary>
    /// Clears bitLen bits at bitIndex, then ORs in setValue shifted into place, so setValue must
    /// fit in bitLen bits. Example: source 0xFF, value 0b01, index 4, length 2 gives mask ~0x30 =
    /// 0xCF, so 0xCF | 0x10 = 0xDF.
    /// </summary>
    public static void SetBitValue(ref byte srcValue, byte setValue, byte bitIndex, byte bitLen)
    {
        byte tempValue = 0x01;
        int i;
        for (i = 0; i < bitLen - 1; i++)
        {
            tempValue <<= 1;
            tempValue += 0x01;
        }
        tempValue <<= bitIndex;
        tempValue = (byte)~tempValue;
        srcValue = (byte)((srcValue & tempValue) | (setValue << bitIndex));
    }
    public static ushort GetBitValueFromUInt16(ushort srcValue, byte bitIndex, byte bitLen)
    {
        // Throws when the requested field runs past bit 15.
        if (bitIndex + bitLen > 16)
        {
            throw new Exception("GetBitValueFromUInt16: Error");
        }
        int shiftLeftBitNum = 16 - (bitIndex + bitLen);
        // Shifts left so the field's top bit lands at bit 15, masks to 16 bits, then shifts right
        // to drop the lower bits. For 0xABCD, index 4 and length 8: 0xABCD<<4 & 0xFFFF = 0xBCD0,
        // and >>8 gives 0xBC.
        return Convert.ToUInt16(((srcValue << shiftLeftBitNum) & 0xFFFF) >> (shiftLeftBitNum + bitIndex));
    }
    /// <summary>
    /// Same clear-then-OR steps as SetBitValue at 16-bit width; unlike GetBitValueFromUInt16, there
    /// is no range check.
    /// </summary>
    public static void SetBitValueFromUInt16(ref ushort srcValue, ushort setValue, byte bitIndex, byte bitLen)
    {
        ushort tempValue = 0x01;
        int i;
        for (i = 0; i < bitLen - 1; i++)
        {
            tempValue <<= 1;
            tempValue += 0x01;
        }
        tempValue <<= bitIndex;
        tempValue = (ushort)~tempValue;
        srcValue = (ushort)((srcValue & tempValue) | (setValue << bitIndex));
    }
}
