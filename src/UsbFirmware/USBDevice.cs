/*
 * Opens a WinUSB device by its device path, reads the endpoint-0 packet size once at construction,
 * and passes control transfers on to WinUsbDevice. The protected constructor leaves _device null,
 * so a subclass must override ControlTransfer, and Dispose then does nothing. GetDevices lists the
 * present interfaces of a GUID through SetupAPI and reads each device path with the usual two
 * calls: one to learn the size, one to fill the buffer. It takes vendor and product IDs from the
 * path text. The small classes below only carry the values those steps produce.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UsbFirmware;

namespace WinUSBNet
{
    /// <summary>
    /// A WinUSB device opened by its device path; control transfers go through WinUsbDevice.
    /// </summary>
    public class USBDevice : IDisposable
    {
        /// <summary>
        /// DIGCF_PRESENT and DIGCF_DEVICEINTERFACE: list only attached devices, and treat the GUID
        /// as an interface class.
        /// </summary>
        private const int DigcfPresent = 0x02;
        private const int DigcfDeviceInterface = 0x10;
        /// <summary>
        /// ERROR_NO_MORE_ITEMS, the last error that marks a normal end of
        /// SetupDiEnumDeviceInterfaces.
        /// </summary>
        private const int ErrorNoMoreItems = 259;

        /// <summary>
        /// Mirrors SP_DEVICE_INTERFACE_DATA. Reserved is pointer-sized, so Marshal.SizeOf gives 28
        /// in a 32-bit process and 32 in a 64-bit one, and Size must hold that value before
        /// enumeration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref DeviceInterfaceData deviceInterfaceData);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref DeviceInterfaceData deviceInterfaceData, IntPtr detail, int detailSize, out int requiredSize, IntPtr deviceInfoData);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Null only when the protected constructor was used.
        /// </summary>
        private readonly WinUsbDevice _device;

        public USBDeviceDescriptor Descriptor { get; protected set; }

        public USBDevice(string devicePath)
        {
            _device = new WinUsbDevice();
            try
            {
                // If Open or the descriptor read throws, the handle is disposed and the original
                // exception is rethrown, so a failed constructor leaves nothing open.
                _device.Open(devicePath);
                // TagAlt is bMaxPacketSize0 of the device descriptor.
                Descriptor = new USBDeviceDescriptor(_device.GetDeviceDescriptor().TagAlt);
            }
            catch (Exception)
            {
                _device.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens nothing: for a device that answers the transfers itself.
        /// </summary>
        protected USBDevice()
        {
        }

        /// <summary>
        /// Virtual so that a subclass built with the protected constructor can answer transfers
        /// itself. Value, index and length are narrowed to ushort, the width of wValue, wIndex and
        /// wLength in a setup packet.
        /// </summary>
        public virtual void ControlTransfer(byte requestType, byte request, int value, int index, byte[] buffer, int length)
        {
            _device.ControlRequest(requestType, request, (ushort)value, (ushort)index, (ushort)length, buffer);
        }

        public void Dispose()
        {
            // The null check covers instances made by the protected constructor.
            if (_device != null)
            {
                _device.Dispose();
            }
        }

        /// <summary>
        /// Every present device of the interface GUID, with VID and PID read from its device path.
        /// </summary>
        public static USBDeviceInfo[] GetDevices(string guidString)
        {
            Guid guid = new Guid(guidString);
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE, which is -1.
            if (deviceInfoSet == new IntPtr(-1))
            {
                throw UsbException.A("Cannot list the USB devices.");
            }
            try
            {
                DeviceInterfaceData interfaceData = new DeviceInterfaceData();
                // Must be set before the first enumeration call, or SetupAPI rejects the
                // structure.
                interfaceData.Size = Marshal.SizeOf(interfaceData);
                // Indices run from 0 without gaps. The loop stops at the first false return,
                // whether that is the normal end or an error.
                for (int i = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, i, ref interfaceData); i++)
                {
                    int size;
                    // This call passes no buffer and only learns the required size; its expected
                    // failure is ignored.
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out size, IntPtr.Zero);
                    IntPtr detail = Marshal.AllocHGlobal(size);
                    string devicePath;
                    try
                    {
                        // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD and one WCHAR,
                        // padded to 8 bytes in a 64-bit process.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (!SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, size, out size, IntPtr.Zero))
                        {
                            throw UsbException.A("Cannot read the USB device path.");
                        }
                        // The path string starts right after the 4-byte cbSize field.
                        devicePath = Marshal.PtrToStringUni(detail + 4);
                    }
                    finally
                    {
                        // Freed even when the detail call throws.
                        Marshal.FreeHGlobal(detail);
                    }
                    // A path reads like \\?\usb#vid_vvvv&pid_pppp#...
                    Match ids = Regex.Match(devicePath, "vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);
                    // For example, vid_1a2b parses as 0x1A2B, which is 6699. A path without the
                    // pattern gives 0 for both IDs instead of failing.
                    int vid = ids.Success ? Convert.ToInt32(ids.Groups[1].Value, 16) : 0;
                    int pid = ids.Success ? Convert.ToInt32(ids.Groups[2].Value, 16) : 0;
                    devices.Add(new USBDeviceInfo(devicePath, vid, pid));
                }
                // Read right after the failing enumeration call, with no other P/Invoke in
                // between, so only a real error throws and a normal end falls through.
                if (Marshal.GetLastWin32Error() != ErrorNoMoreItems)
                {
                    throw UsbException.A("Cannot list the USB devices.");
                }
            }
            finally
            {
                // Runs on both the normal and the throwing path, so the info set is always
                // released.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return devices.ToArray();
        }
    }

    /// <summary>
    /// Holds only the endpoint-0 maximum packet size read at construction.
    /// </summary>
    public class USBDeviceDescriptor
    {
        internal USBDeviceDescriptor(int maxPacketSize0)
        {
            MaxPacketSize0 = maxPacketSize0;
        }

        public int MaxPacketSize0 { get; }
    }

    /// <summary>
    /// VID and PID are 0 when the device path had no vid_/pid_ pattern.
    /// </summary>
    public class USBDeviceInfo
    {
        internal USBDeviceInfo(string devicePath, int vid, int pid)
        {
            DevicePath = devicePath;
            VID = vid;
            PID = pid;
        }

        public string DevicePath { get; }
        public int VID { get; }
        public int PID { get; }
    }

    public class USBException : Exception
    {
        public USBException(string message) : base(message)
        {
        }

        public USBException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class USBEvent : EventArgs
    {
    }
}
