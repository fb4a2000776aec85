/*
 * Exposes one native entry point, GetNewVideoSerialPort, from DeviceInfo.
 */
using System.Resources;
using System.Runtime.InteropServices;

public class DeviceInfo
{
    [DllImport("DeviceInfo", EntryPoint = "GetNewVideoSerialPort")]
    public static extern int GetNewVideoSerialPort();
}
