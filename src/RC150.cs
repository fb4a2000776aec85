/*
 * P/Invoke bindings to the native RC150 library, all using the cdecl convention. They cover setup
 * and release, a decode thread, feeding raw stream bytes, frame access, recording and callback
 * registration. The USB reader in this program calls StartDecodeThread when a device opens and
 * passes each received block to OnRecvVideoStream. On shutdown it calls EndDecodeThread and then
 * RC150Release.
 */
using System;
using System.Runtime.InteropServices;




public class RC150
{
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150Init")]
    public extern static int RC150Init();
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "StartDecodeThread")]
    public extern static int StartDecodeThread();
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "EndDecodeThread")]
    public extern static int EndDecodeThread();
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "OnRecvVideoStream")]
    public extern static int OnRecvVideoStream(byte[] inputData, int inputLength);
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RC150Release")]
    public extern static int RC150Release();
    /// <summary>
    /// Delegates given to the Register functions are marshaled as function pointers, so the managed
    /// delegate must stay referenced as long as native code may call it, or the garbage collector
    /// can reclaim it.
    /// </summary>
    public delegate int LogOutputDelegate(LogLevel logLevel, string log);
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterLogOutput")]
    public extern static void RegisterLogOutput(LogOutputDelegate logFunc);
    
    public delegate void RequestIFrameDelegate();
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterRequestIFrame")]
    public extern static void RegisterRequestIFrame(RequestIFrameDelegate requestFunc);
    public delegate void RequestCancelIFrameDelegate();
    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterRequestCancelIFrame")]
    public extern static void RegisterRequestCancelIFrame(RequestCancelIFrameDelegate requestFunc);


    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetCurrentFrameInfo")]
    public extern static IntPtr GetCurrentFrameInfo(out int width, out int height);

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "StartRecord")]
    public extern static bool StartRecord(int fps);

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "StopRecord")]
    public extern static void StopRecord();

    [DllImport("RC150.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetRecordFlag")]
    public extern static bool GetRecordFlag();
}
