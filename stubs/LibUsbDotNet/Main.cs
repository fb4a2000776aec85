// Stands in for LibUsbDotNet (namespace LibUsbDotNet.Main): only what RC150USBThread uses.
using System;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Result of a transfer: None on success, IoTimedOut when libusb's timeout ran out.
    /// </summary>
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut,
        DeviceNotFound,
        IoSyncFailed
    }

    /// <summary>
    /// IN endpoint addresses.
    /// </summary>
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    /// <summary>
    /// One interface of a device that libusb lists; Open finds the device again by bus and address.
    /// </summary>
    public class UsbRegistry
    {
        public int Vid { get; internal set; }
        public int Pid { get; internal set; }
        /// <summary>USB\VID_xxxx&amp;PID_xxxx&amp;MI_nn\bus-address</summary>
        public string SymbolicName { get; internal set; }
        internal byte Bus;
        internal byte Address;

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = null;
            IntPtr handle = IntPtr.Zero;
            UsbDevice.ForEachDevice((dev, desc) =>
            {
                if (handle == IntPtr.Zero && LibUsb.libusb_get_bus_number(dev) == Bus && LibUsb.libusb_get_device_address(dev) == Address)
                {
                    if (LibUsb.libusb_open(dev, out IntPtr h) == 0)
                        handle = h;
                }
            });
            if (handle == IntPtr.Zero)
                return false;
            usbDevice = new UsbDevice(handle);
            return true;
        }
    }
}
