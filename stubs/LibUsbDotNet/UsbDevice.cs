// Stands in for LibUsbDotNet (namespace LibUsbDotNet): only the members RC150USBThread calls,
// handed on to libusb-1.0.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    /// <summary>
    /// An opened device; all devices share one libusb context until Exit.
    /// </summary>
    public class UsbDevice : IUsbDevice
    {
        private static readonly object m_lock = new object();
        private static IntPtr m_context = IntPtr.Zero;
        internal IntPtr Handle;

        internal UsbDevice(IntPtr handle)
        {
            Handle = handle;
        }

        public bool IsOpen => Handle != IntPtr.Zero;

        /// <summary>
        /// One entry per interface of each device's active configuration; empty when libusb
        /// cannot start.
        /// </summary>
        public static List<UsbRegistry> AllDevices
        {
            get
            {
                var list = new List<UsbRegistry>();
                ForEachDevice((dev, desc) =>
                {
                    if (LibUsb.libusb_get_active_config_descriptor(dev, out IntPtr config) != 0)
                        return;
                    // bNumInterfaces follows bLength, bDescriptorType and wTotalLength.
                    int interfaces = Marshal.ReadByte(config, 4);
                    LibUsb.libusb_free_config_descriptor(config);
                    byte bus = LibUsb.libusb_get_bus_number(dev);
                    byte address = LibUsb.libusb_get_device_address(dev);
                    // idVendor and idProduct sit at offsets 8 and 10 of the device descriptor.
                    int vid = desc[8] | (desc[9] << 8);
                    int pid = desc[10] | (desc[11] << 8);
                    for (int i = 0; i < interfaces; i++)
                    {
                        list.Add(new UsbRegistry
                        {
                            Vid = vid,
                            Pid = pid,
                            SymbolicName = $"USB\\VID_{vid:X4}&PID_{pid:X4}&MI_{i:X2}\\{bus}-{address}",
                            Bus = bus,
                            Address = address
                        });
                    }
                });
                return list;
            }
        }

        /// <summary>
        /// Calls back for every listed device with its 18-byte device descriptor.
        /// </summary>
        internal static void ForEachDevice(Action<IntPtr, byte[]> action)
        {
            lock (m_lock)
            {
                try
                {
                    if (m_context == IntPtr.Zero && LibUsb.libusb_init(out m_context) != 0)
                    {
                        m_context = IntPtr.Zero;
                        return;
                    }
                }
                catch (DllNotFoundException)
                {
                    return;
                }
                long count = (long)LibUsb.libusb_get_device_list(m_context, out IntPtr devs);
                for (int i = 0; i < count; i++)
                {
                    IntPtr dev = Marshal.ReadIntPtr(devs, i * IntPtr.Size);
                    byte[] desc = new byte[18];
                    if (LibUsb.libusb_get_device_descriptor(dev, desc) == 0)
                        action(dev, desc);
                }
                if (count >= 0)
                    LibUsb.libusb_free_device_list(devs, 1);
            }
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this, (byte)readEndpointID);
        }

        public bool Close()
        {
            if (Handle == IntPtr.Zero)
                return false;
            LibUsb.libusb_close(Handle);
            Handle = IntPtr.Zero;
            return true;
        }

        /// <summary>
        /// Ends the shared libusb context; the next listing starts it again.
        /// </summary>
        public static void Exit()
        {
            lock (m_lock)
            {
                if (m_context != IntPtr.Zero)
                    LibUsb.libusb_exit(m_context);
                m_context = IntPtr.Zero;
            }
        }

        public bool SetConfiguration(byte config)
        {
            return LibUsb.libusb_set_configuration(Handle, config) == 0;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return LibUsb.libusb_claim_interface(Handle, interfaceID) == 0;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            return LibUsb.libusb_release_interface(Handle, interfaceID) == 0;
        }
    }

    public class UsbEndpointReader
    {
        private readonly UsbDevice m_device;
        private readonly byte m_endpoint;

        internal UsbEndpointReader(UsbDevice device, byte endpoint)
        {
            m_device = device;
            m_endpoint = endpoint;
        }

        /// <summary>
        /// One bulk read of up to buffer.Length bytes.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            int rc = LibUsb.libusb_bulk_transfer(m_device.Handle, m_endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
            if (rc == 0)
                return ErrorCode.None;
            if (rc == LibUsb.LIBUSB_ERROR_TIMEOUT)
                return ErrorCode.IoTimedOut;
            if (rc == LibUsb.LIBUSB_ERROR_NO_DEVICE)
                return ErrorCode.DeviceNotFound;
            // Every other libusb failure comes back as IoSyncFailed in this stub, whereas
            // LibUsbDotNet's ErrorCode has separate values for more of them.
            return ErrorCode.IoSyncFailed;
        }
    }

    /// <summary>
    /// libusb-1.0 entry points; on Linux libusb-1.0.so.0 beside this assembly is taken first, else
    /// the system's.
    /// </summary>
    internal static class LibUsb
    {
        private const string Lib = "libusb-1.0";
        public const int LIBUSB_ERROR_NO_DEVICE = -4;
        public const int LIBUSB_ERROR_TIMEOUT = -7;

        static LibUsb()
        {
            NativeLibrary.SetDllImportResolver(typeof(LibUsb).Assembly, (name, assembly, path) =>
                name == Lib && OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libusb-1.0.so.0", assembly, path, out IntPtr lib) ? lib : IntPtr.Zero);
        }

        [DllImport(Lib)] public static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] public static extern void libusb_exit(IntPtr ctx);
        [DllImport(Lib)] public static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)] public static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] public static extern int libusb_get_device_descriptor(IntPtr dev, byte[] desc);
        [DllImport(Lib)] public static extern int libusb_get_active_config_descriptor(IntPtr dev, out IntPtr config);
        [DllImport(Lib)] public static extern void libusb_free_config_descriptor(IntPtr config);
        [DllImport(Lib)] public static extern byte libusb_get_bus_number(IntPtr dev);
        [DllImport(Lib)] public static extern byte libusb_get_device_address(IntPtr dev);
        [DllImport(Lib)] public static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)] public static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] public static extern int libusb_set_configuration(IntPtr handle, int configuration);
        [DllImport(Lib)] public static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
        [DllImport(Lib)] public static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    }
}
