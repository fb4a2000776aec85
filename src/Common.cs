using System;
using System.Runtime.InteropServices;

/// <summary>
/// 引入这个类方便调试多进程程序
/// 因为VS默认没有开启调试子进程这个功能
/// 但是这个类要放在其他类中会有类似这种冲突
///
/// 1> ProductionTestCMD.NewVersion.Serial.Serial.StartOut(System.IntPtr, System.IntPtr)(0,1): error CS0246: 未能找到类型或命名空间名“DllImport”(是否缺少 using 指令或程序集引用?)
/// 1> ProductionTestCMD.NewVersion.Serial.Serial.StartOut(System.IntPtr, System.IntPtr)(0,1): error CS0246: 未能找到类型或命名空间名“DllImport”(是否缺少 using 指令或程序集引用?)
/// 1> ProductionTestCMD.NewVersion.Serial.Serial.ExtractProtoCol_Out(System.Collections.Generic.List<byte>, System.Collections.Generic.List<ProductionTestCMD.NewVersion.Parameter.FrameMessage>, System.IntPtr)(0,1): error CS0246: 未能找到类型或命名空间名“DllImport”(是否缺少 using 指令或程序集引用?)
/// 1> ProductionTestCMD.NewVersion.Serial.Serial.ExtractProtoCol_Out(System.Collections.Generic.List<byte>, System.Collections.Generic.List<ProductionTestCMD.NewVersion.Parameter.FrameMessage>, System.IntPtr)(0,1): error CS0246: 未能找到类型或命名空间名“DllImport”(是否缺少 using 指令或程序集引用?)
///
/// 可以通过 using System.Runtime.InteropServices; 引用
/// </summary>
public static class Common
{
    /// <summary>
    /// Declared in a class with no namespace so every file can reach it once
    /// System.Runtime.InteropServices is imported. Returns the native Win32 thread id, which
    /// differs from the managed thread id and is the one a native debugger or process tool shows.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
}
