/*
 * Wraps a WinUSB device for a WPF firmware-upgrade tool, together with the app's startup and
 * language switching, two draggable windows, an About view model and a firmware image parser.
 * WinUsbDevice.Open gets a device handle, initializes WinUSB on it, collects the associated
 * interface handles and binds the handle to the thread pool; later descriptor, transfer and
 * pipe-policy calls pick an interface by index, where 0 is the first WinUSB handle. Asynchronous
 * transfers pack an Overlapped that carries the caller's AsyncTransfer, and the native overlapped
 * is freed on exactly one path: immediate completion, a failed start or OnIoCompleted. App holds a
 * named mutex so only one instance runs, and it reorders merged resource dictionaries when
 * Language changes. FirmwareImage reads a file, probes known layouts for a header to record a
 * version and size per mode, and ExtractVersion searches the whole image text with regular
 * expressions.
 */
namespace UsbFirmware {
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;
    internal partial class WinUsbDevice : IDisposable {
        /// <summary>
        /// Set at the end of Dispose2, so any later Dispose2 call returns at once.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Comes from Open; WinUSB is initialized on it and it is bound to the thread pool for
        /// overlapped completions. Dispose2 disposes it only on the Dispose path, because a
        /// SafeFileHandle is finalizable on its own.
        /// </summary>
        private SafeFileHandle deviceHandle;
        /// <summary>
        /// Filled by WinUsb_Initialize and used for interface index 0 and for all control
        /// transfers; zero means it was never initialized or has already been freed.
        /// </summary>
        private IntPtr winUsbHandle = IntPtr.Zero;
        /// <summary>
        /// Associated interface handles in enumeration order, so interface index n (n ≥ 1) maps to
        /// element n - 1; null before Open and after ReleaseHandles.
        /// </summary>
        private IntPtr[] associatedHandles;
        private const uint DeviceSpeed = 1;
        private const int LowSpeed = 1;
        private const int FullSpeed = 2;
        private const int HighSpeed = 3;
        private const int ErrorNoMoreItems = 259;
        /// <summary>
        /// The values follow the USB endpoint transfer-type encoding, where 0 is control and so has
        /// no member here.
        /// </summary>
        private enum PipeType {
            Isochronous = 1,
            Bulk = 2,
            Interrupt = 3
        }
        /// <summary>
        /// One-byte packing gives the 8-byte USB setup packet layout: request type, request, then
        /// the 16-bit value, index and length. The struct is passed to WinUsb_ControlTransfer by
        /// value.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        private struct SetupPacket {
            public byte RequestType;
            public byte Request;
            public ushort Value;
            public ushort Index;
            public ushort Length;
        }
        /// <summary>
        /// The IntPtr overlapped overloads serve the synchronous calls, which pass IntPtr.Zero; the
        /// NativeOverlapped* overloads serve the asynchronous transfers.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_ControlTransfer(IntPtr interfaceHandle, SetupPacket setupPacket, byte[] buffer, uint bufferLength, ref uint lengthTransferred, IntPtr overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern unsafe bool WinUsb_ControlTransfer(IntPtr interfaceHandle, SetupPacket setupPacket, byte[] buffer, uint bufferLength, ref uint lengthTransferred, NativeOverlapped* overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Free(IntPtr interfaceHandle);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_Initialize(SafeFileHandle deviceHandle, ref IntPtr interfaceHandle);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_QueryDeviceInformation(IntPtr interfaceHandle, uint informationType, ref uint bufferLength, out byte buffer);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_QueryInterfaceSettings(IntPtr interfaceHandle, byte alternateInterfaceNumber, out ControlFlags descriptor);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_QueryPipe(IntPtr interfaceHandle, byte alternateInterfaceNumber, byte pipeIndex, out Frame pipeInformation);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern unsafe bool WinUsb_ReadPipe(IntPtr interfaceHandle, byte pipeId, byte* buffer, uint bufferLength, out uint lengthTransferred, IntPtr overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern unsafe bool WinUsb_ReadPipe(IntPtr interfaceHandle, byte pipeId, byte* buffer, uint bufferLength, out uint lengthTransferred, NativeOverlapped* overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_AbortPipe(IntPtr interfaceHandle, byte pipeId);
        /// <summary>
        /// The byte and uint overloads let the flag methods pass a 1-byte value and the value
        /// methods a 4-byte value; the length argument must match the overload that is chosen.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_SetPipePolicy(IntPtr interfaceHandle, byte pipeId, uint policyType, uint valueLength, ref byte value);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetPipePolicy(IntPtr interfaceHandle, byte pipeId, uint policyType, ref uint valueLength, out byte value);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_SetPipePolicy(IntPtr interfaceHandle, byte pipeId, uint policyType, uint valueLength, ref uint value);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetPipePolicy(IntPtr interfaceHandle, byte pipeId, uint policyType, ref uint valueLength, out uint value);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern unsafe bool WinUsb_WritePipe(IntPtr interfaceHandle, byte pipeId, byte* buffer, uint bufferLength, out uint lengthTransferred, IntPtr overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern unsafe bool WinUsb_WritePipe(IntPtr interfaceHandle, byte pipeId, byte* buffer, uint bufferLength, out uint lengthTransferred, NativeOverlapped* overlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool CancelIoEx(IntPtr handle, NativeOverlapped* overlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_FlushPipe(IntPtr interfaceHandle, byte pipeId);
        /// <summary>
        /// The three overloads differ only in the target: a raw byte array for string descriptors,
        /// or a struct filled in place.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetDescriptor(IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId, byte[] buffer, uint bufferLength, out uint lengthTransferred);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetDescriptor(IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId, out ProtocolHeader buffer, uint bufferLength, out uint lengthTransferred);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetDescriptor(IntPtr interfaceHandle, byte descriptorType, byte index, ushort languageId, out Record buffer, uint bufferLength, out uint lengthTransferred);
        [DllImport("winusb.dll", SetLastError = true)]
        private static extern bool WinUsb_GetAssociatedInterface(IntPtr interfaceHandle, byte associatedInterfaceIndex, out IntPtr associatedInterfaceHandle);
        public WinUsbDevice() {
        }
        public void Dispose() {
            this.Dispose2(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// On the finalizer path only the native WinUSB handles are freed; the SafeFileHandle is
        /// left to its own finalization.
        /// </summary>
        ~WinUsbDevice() {
            this.Dispose2(false);
        }
        private void ThrowIfDisposed() {
            if (this.disposed) {
                throw new ObjectDisposedException(TextResources.StringTable.GetString19());
            }
        }
        /// <summary>
        /// When disposing is false, other managed objects must not be touched, so deviceHandle is
        /// disposed only when disposing is true. ReleaseHandles runs on both paths because WinUSB
        /// handles are plain IntPtrs that nothing else frees.
        /// </summary>
        protected virtual void Dispose2(bool disposing) {
            if (this.disposed) {
                return;
            }
            if (disposing) {
                if (this.deviceHandle != null && !this.deviceHandle.IsInvalid) {
                    this.deviceHandle.Dispose();
                }
                this.deviceHandle = null;
            }
            this.ReleaseHandles();
            this.disposed = true;
        }
        /// <summary>
        /// Frees the associated interface handles, then the WinUSB handle; safe to call again.
        /// </summary>
        private void ReleaseHandles() {
            if (this.associatedHandles != null) {
                foreach (IntPtr handle in this.associatedHandles) {
                    WinUsb_Free(handle);
                }
                this.associatedHandles = null;
            }
            if (this.winUsbHandle != IntPtr.Zero) {
                WinUsb_Free(this.winUsbHandle);
                this.winUsbHandle = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Asks for descriptor type 1, the USB device descriptor, at index 0 and language 0,
        /// directly into a ProtocolHeader. Any transfer length other than the struct size throws,
        /// so the struct's marshaled size must equal the descriptor length the device returns.
        /// </summary>
        public ProtocolHeader GetDeviceDescriptor() {
            ProtocolHeader descriptor;
            uint transferred;
            uint descriptorSize = (uint)Marshal.SizeOf(typeof(ProtocolHeader));
            if (!WinUsb_GetDescriptor(this.winUsbHandle, 1, 0, 0, out descriptor, descriptorSize, out transferred)) {
                throw UsbException.A(TextResources.StringTable.GetString55());
            }
            if (transferred != descriptorSize) {
                throw UsbException.A(TextResources.StringTable.GetString56());
            }
            return descriptor;
        }
        /// <summary>
        /// Reads string descriptor type 3 and returns its length. Byte 0 of a string descriptor
        /// holds its own length, and that byte must equal the bytes actually transferred. A failed
        /// call, an empty transfer or a mismatch throws, so callers always get a consistent length
        /// of at least 1.
        /// </summary>
        private int ReadStringDescriptor(byte index, ushort languageId, byte[] buffer) {
            uint transferred;
            if (!WinUsb_GetDescriptor(this.winUsbHandle, 3, index, languageId, buffer, (uint)buffer.Length, out transferred)) {
                throw UsbException.A(TextResources.StringTable.GetString57() + index.ToString() + TextResources.StringTable.GetString58());
            }
            if (transferred == 0) {
                throw new UsbException(TextResources.StringTable.GetString59());
            }
            byte length = buffer[0];
            if (length != transferred) {
                throw new UsbException(TextResources.StringTable.GetString60());
            }
            return length;
        }
        /// <summary>
        /// String descriptor 0 lists the supported language IDs as 16-bit values after the 2-byte
        /// header. For example, a 6-byte descriptor leaves 4 bytes, which give two IDs taken from
        /// bytes 2 to 5. A 5-byte descriptor leaves an odd count and throws.
        /// </summary>
        public ushort[] GetLanguageIds() {
            byte[] buffer = new byte[256];
            int length = this.ReadStringDescriptor(0, 0, buffer);
            length -= 2;
            if (length < 0 || length % 2 != 0) {
                throw new UsbException(TextResources.StringTable.GetString61());
            }
            ushort[] languageIds = new ushort[length / 2];
            // BlockCopy copies raw bytes into the ushort array, so each ID is read in host byte
            // order; this matches USB's little-endian layout on a little-endian host.
            Buffer.BlockCopy(buffer, 2, languageIds, 0, length);
            return languageIds;
        }
        /// <summary>
        /// Decodes the bytes after the 2-byte header as UTF-16LE; for example, a length byte of 10
        /// leaves 8 bytes, which make 4 characters. A 1-byte descriptor gives -1 and returns null,
        /// and a 2-byte descriptor gives an empty string.
        /// </summary>
        public string GetStringDescriptor(byte index, ushort languageId) {
            byte[] buffer = new byte[256];
            int length = this.ReadStringDescriptor(index, languageId, buffer);
            length -= 2;
            if (length < 0) {
                return null;
            }
            return new string(System.Text.Encoding.Unicode.GetChars(buffer, 2, length));
        }
        /// <summary>
        /// Runs a blocking control transfer on interface 0's handle and returns the number of bytes
        /// moved. data is the payload sent or the buffer filled, depending on the direction bit of
        /// requestType. Because length is passed as the buffer size, data must hold at least length
        /// bytes.
        /// </summary>
        public int ControlRequest(byte requestType, byte request, ushort value, ushort index, ushort length, byte[] data) {
            uint transferred = 0;
            SetupPacket setup = new SetupPacket();
            setup.RequestType = requestType;
            setup.Request = request;
            setup.Value = value;
            setup.Index = index;
            setup.Length = length;
            if (!WinUsb_ControlTransfer(this.winUsbHandle, setup, data, (uint)length, ref transferred, IntPtr.Zero)) {
                throw UsbException.A(TextResources.StringTable.GetString62());
            }
            return (int)transferred;
        }
        /// <summary>
        /// If the handle is invalid or any initialization step throws, the catch disposes the
        /// device handle and frees any WinUSB handles obtained so far before rethrowing, so a
        /// failed Open leaves no handles held.
        /// </summary>
        public void Open(string devicePath) {
            try {
                this.deviceHandle = NativeFileApi.A(devicePath, 3221225472, 3, IntPtr.Zero, 3, 1073741952, 0);
                if (this.deviceHandle.IsInvalid) {
                    throw UsbException.A(TextResources.StringTable.GetString63());
                }
                this.InitializeDevice();
            } catch (Exception) {
                if (this.deviceHandle != null) {
                    this.deviceHandle.Dispose();
                    this.deviceHandle = null;
                }
                this.ReleaseHandles();
                throw;
            }
        }
        /// <summary>
        /// Index 0 maps to winUsbHandle and index n to associatedHandles[n - 1]. An index past the
        /// end throws IndexOutOfRangeException, and before Open any index above 0 throws
        /// NullReferenceException.
        /// </summary>
        private IntPtr GetInterfaceHandle(int interfaceIndex) {
            if (interfaceIndex == 0) {
                return this.winUsbHandle;
            }
            return this.associatedHandles[interfaceIndex - 1];
        }
        /// <summary>
        /// Counts winUsbHandle plus the associated interfaces, so it returns 1 even before Open.
        /// </summary>
        public int InterfaceCount() {
            return 1 + (this.associatedHandles == null ? 0 : this.associatedHandles.Length);
        }
        /// <summary>
        /// Queries alternate setting 0 of the chosen interface, then reads pipe information for
        /// pipe indexes 0 to settings.Step - 1 of that setting. The pipes are returned in index
        /// order.
        /// </summary>
        public void GetInterfaceSettings(int interfaceIndex, out ControlFlags settings, out Frame[] pipes) {
            List<Frame> pipeList = new List<Frame>();
            if (!WinUsb_QueryInterfaceSettings(this.GetInterfaceHandle(interfaceIndex), 0, out settings)) {
                throw UsbException.A(TextResources.StringTable.GetString64());
            }
            IntPtr interfaceHandle = this.GetInterfaceHandle(interfaceIndex);
            for (byte pipeIndex = 0; pipeIndex < settings.Step; pipeIndex++) {
                Frame pipe;
                bool succeeded = WinUsb_QueryPipe(interfaceHandle, 0, pipeIndex, out pipe);
                pipeList.Add(pipe);
                if (!succeeded) {
                    throw UsbException.A(TextResources.StringTable.GetString65());
                }
            }
            pipes = pipeList.ToArray();
        }
        /// <summary>
        /// After WinUsb_Initialize, associated interfaces are requested at index 0, 1, 2 and so on.
        /// The call failing with 259 ends the loop normally, and any other failure throws.
        /// </summary>
        private void InitializeDevice() {
            if (!WinUsb_Initialize(this.deviceHandle, ref this.winUsbHandle)) {
                throw UsbException.A(TextResources.StringTable.GetString66());
            }
            List<IntPtr> handles = new List<IntPtr>();
            byte associatedIndex = 0;
            try {
                while (true) {
                    IntPtr associatedHandle = IntPtr.Zero;
                    if (!WinUsb_GetAssociatedInterface(this.winUsbHandle, associatedIndex, out associatedHandle)) {
                        if (Marshal.GetLastWin32Error() == 259) {
                            break;
                        }
                        throw UsbException.A(TextResources.StringTable.GetString67());
                    }
                    handles.Add(associatedHandle);
                    associatedIndex++;
                }
            }
            finally
            {
                // This runs in finally, so even when the loop throws, the handles already opened
                // are stored where ReleaseHandles in Open's catch can free them.
                this.associatedHandles = handles.ToArray();
            }
            // Binding the handle to the thread pool makes each overlapped call on it complete
            // through the IOCompletionCallback packed into its Overlapped, that is OnIoCompleted.
            // The async methods depend on this having been done.
            ThreadPool.BindHandle(this.deviceHandle);
        }
        /// <summary>
        /// Blocking read into buffer from offset; transferred may be less than count, which
        /// ReadPipeExact would reject. The caller must keep offset + count within the buffer.
        /// </summary>
        public unsafe void ReadPipeSync(int interfaceIndex, byte pipeId, byte[] buffer, int offset, int count, out uint transferred) {
            bool succeeded;
            // Pinning with fixed for the length of the call is enough here, because the call has
            // returned before the buffer can move.
            fixed (byte* data = buffer) {
                succeeded = WinUsb_ReadPipe(this.GetInterfaceHandle(interfaceIndex), pipeId, data + offset, (uint)count, out transferred, IntPtr.Zero);
            }
            if (!succeeded) {
                throw UsbException.A(TextResources.StringTable.GetString68());
            }
        }
        /// <summary>
        /// Handles the return of an overlapped call that has just started. On immediate success the
        /// overlapped is freed and transfer is given the byte count at once. On failure with any
        /// error other than 997, it is freed and an exception is thrown. With 997, nothing is
        /// freed, and OnIoCompleted releases the overlapped later.
        /// </summary>
        private unsafe void HandleOverlappedResult(bool succeeded, string errorMessage, NativeOverlapped* nativeOverlapped, AsyncTransfer transfer, int transferred) {
            if (!succeeded) {
                // The error code is read right after the P/Invoke with SetLastError, before
                // another interop call can replace it.
                if (Marshal.GetLastWin32Error() != 997) {
                    Overlapped.Unpack(nativeOverlapped);
                    Overlapped.Free(nativeOverlapped);
                    throw UsbException.A(errorMessage);
                }
            } else {
                Overlapped.Unpack(nativeOverlapped);
                Overlapped.Free(nativeOverlapped);
                transfer.A(true, null, transferred, false);
            }
        }
        /// <summary>
        /// Packing with buffer as user data keeps the buffer pinned until the overlapped is freed,
        /// so the pending read can keep writing after the fixed block ends. AsyncResult carries
        /// transfer to OnIoCompleted.
        /// </summary>
        public unsafe void ReadPipeAsync(int interfaceIndex, byte pipeId, byte[] buffer, int offset, int count, AsyncTransfer transfer) {
            Overlapped overlapped = new Overlapped();
            overlapped.AsyncResult = transfer;
            NativeOverlapped* nativeOverlapped = null;
            nativeOverlapped = overlapped.Pack(new IOCompletionCallback(this.OnIoCompleted), buffer);
            uint transferred;
            bool succeeded;
            fixed (byte* data = buffer) {
                succeeded = WinUsb_ReadPipe(this.GetInterfaceHandle(interfaceIndex), pipeId, data + offset, (uint)count, out transferred, nativeOverlapped);
            }
            this.HandleOverlappedResult(succeeded, TextResources.StringTable.GetString69(), nativeOverlapped, transfer, (int)transferred);
        }
        /// <summary>
        /// Same ownership rules as ReadPipeAsync: the buffer stays pinned by Pack, and the
        /// overlapped is freed either in HandleOverlappedResult or in OnIoCompleted.
        /// </summary>
        public unsafe void WritePipeAsync(int interfaceIndex, byte pipeId, byte[] buffer, int offset, int count, AsyncTransfer transfer) {
            Overlapped overlapped = new Overlapped();
            overlapped.AsyncResult = transfer;
            NativeOverlapped* nativeOverlapped = null;
            nativeOverlapped = overlapped.Pack(new IOCompletionCallback(this.OnIoCompleted), buffer);
            uint transferred;
            bool succeeded;
            fixed (byte* data = buffer) {
                succeeded = WinUsb_WritePipe(this.GetInterfaceHandle(interfaceIndex), pipeId, data + offset, (uint)count, out transferred, nativeOverlapped);
            }
            this.HandleOverlappedResult(succeeded, TextResources.StringTable.GetString70(), nativeOverlapped, transfer, (int)transferred);
        }
        /// <summary>
        /// Overlapped control transfer, always on interface 0's handle. data is pinned by Pack and
        /// must hold at least length bytes.
        /// </summary>
        public unsafe void ControlTransferAsync(byte requestType, byte request, ushort value, ushort index, ushort length, byte[] data, AsyncTransfer transfer) {
            uint transferred = 0;
            SetupPacket setup = new SetupPacket();
            setup.RequestType = requestType;
            setup.Request = request;
            setup.Value = value;
            setup.Index = index;
            setup.Length = length;
            Overlapped overlapped = new Overlapped();
            overlapped.AsyncResult = transfer;
            NativeOverlapped* nativeOverlapped = null;
            nativeOverlapped = overlapped.Pack(new IOCompletionCallback(this.OnIoCompleted), data);
            bool succeeded = WinUsb_ControlTransfer(this.winUsbHandle, setup, data, (uint)length, ref transferred, nativeOverlapped);
            this.HandleOverlappedResult(succeeded, TextResources.StringTable.GetString71(), nativeOverlapped, transfer, (int)transferred);
        }
        /// <summary>
        /// Runs on a thread-pool thread for each completed overlapped call. A nonzero errorCode
        /// becomes an exception, the AsyncTransfer is recovered from AsyncResult, and the
        /// overlapped is freed before transfer is given the result.
        /// </summary>
        private unsafe void OnIoCompleted(uint errorCode, uint bytesTransferred, NativeOverlapped* nativeOverlapped) {
            try {
                Exception error = null;
                if (errorCode != 0) {
                    error = UsbException.A(TextResources.StringTable.GetString72(), (int)errorCode);
                }
                AsyncTransfer transfer = (AsyncTransfer)Overlapped.Unpack(nativeOverlapped).AsyncResult;
                Overlapped.Free(nativeOverlapped);
                // Nulling the pointer records that it is freed, so finally does not free it twice.
                // If Unpack or the cast throws first, finally frees it instead.
                nativeOverlapped = null;
                transfer.A(false, error, (int)bytesTransferred, true);
            }
            finally
            {
                if (nativeOverlapped != null) {
                    Overlapped.Unpack(nativeOverlapped);
                    Overlapped.Free(nativeOverlapped);
                }
            }
        }
        public void AbortPipe(int interfaceIndex, byte pipeId) {
            if (!WinUsb_AbortPipe(this.GetInterfaceHandle(interfaceIndex), pipeId)) {
                throw UsbException.A(TextResources.StringTable.GetString73());
            }
        }
        /// <summary>
        /// Like ReadPipeSync, but any short read counts as failure; for example, a count of 64 with
        /// 60 bytes received throws.
        /// </summary>
        public unsafe void ReadPipeExact(int interfaceIndex, byte pipeId, byte[] buffer, int offset, int count) {
            uint transferred;
            bool succeeded;
            fixed (byte* data = buffer) {
                succeeded = WinUsb_ReadPipe(this.GetInterfaceHandle(interfaceIndex), pipeId, data + offset, (uint)count, out transferred, IntPtr.Zero);
            }
            if (!succeeded || transferred != count) {
                throw UsbException.A(TextResources.StringTable.GetString74());
            }
        }
        public void FlushPipe(int interfaceIndex, byte pipeId) {
            if (!WinUsb_FlushPipe(this.GetInterfaceHandle(interfaceIndex), pipeId)) {
                throw UsbException.A(TextResources.StringTable.GetString75());
            }
        }
        /// <summary>
        /// Boolean policies are sent as a single byte, 1 or 0, and the DataKind value is cast to
        /// the policy type number.
        /// </summary>
        public void SetPipeFlag(int interfaceIndex, byte pipeId, DataKind policyType, bool value) {
            byte policyValue = (byte)(value ? 1 : 0);
            if (!WinUsb_SetPipePolicy(this.GetInterfaceHandle(interfaceIndex), pipeId, (uint)policyType, 1, ref policyValue)) {
                throw UsbException.A(TextResources.StringTable.GetString76());
            }
        }
        public void SetPipeValue(int interfaceIndex, byte pipeId, DataKind policyType, uint value) {
            if (!WinUsb_SetPipePolicy(this.GetInterfaceHandle(interfaceIndex), pipeId, (uint)policyType, 4, ref value)) {
                throw UsbException.A(TextResources.StringTable.GetString76());
            }
        }
        /// <summary>
        /// valueLength is both input and output: it starts at 1 and must come back as 1, so a
        /// policy whose value is wider throws instead of returning part of it.
        /// </summary>
        public bool GetPipeFlag(int interfaceIndex, byte pipeId, DataKind policyType) {
            byte policyValue;
            uint valueLength = 1;
            if (!WinUsb_GetPipePolicy(this.GetInterfaceHandle(interfaceIndex), pipeId, (uint)policyType, ref valueLength, out policyValue) || valueLength != 1) {
                throw UsbException.A(TextResources.StringTable.GetString77());
            }
            return policyValue != 0;
        }
        /// <summary>
        /// Same scheme as GetPipeFlag, with a 4-byte value that must come back with length 4.
        /// </summary>
        public uint GetPipeValue(int interfaceIndex, byte pipeId, DataKind policyType) {
            uint policyValue;
            uint valueLength = 4;
            if (!WinUsb_GetPipePolicy(this.GetInterfaceHandle(interfaceIndex), pipeId, (uint)policyType, ref valueLength, out policyValue) || valueLength != 4) {
                throw UsbException.A(TextResources.StringTable.GetString77());
            }
            return policyValue;
        }
    }
}
namespace One_Click_Firmware_Upgrade {
    using System.Collections.Generic;
    using System.Linq;
    using One_Click_Firmware_Upgrade.View;
    public partial class App : System.Windows.Application {
        /// <summary>
        /// Held in a static field so the named Mutex object stays referenced while the application
        /// runs.
        /// </summary>
        private static System.Threading.Mutex instanceMutex;
        /// <summary>
        /// Stays null until OnStartup assigns a value, so the first assignment always passes the
        /// change check in the setter.
        /// </summary>
        private static string language;
        public App() {
            this.StartupUri = new System.Uri(TextResources.StringTable.GetString82(), System.UriKind.Relative);
        }
        /// <summary>
        /// If createdNew is false, a mutex with this name already exists, so this instance asks WPF
        /// to shut down. Language is then set to a default when it is still empty, which loads the
        /// matching dictionary.
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            bool createdNew;
            instanceMutex = new System.Threading.Mutex(true, TextResources.StringTable.GetString78(), out createdNew);
            if (!createdNew) {
                Current.Shutdown();
            }
            base.OnStartup(e);
            Language = string.IsNullOrEmpty(Language) ? TextResources.StringTable.GetString79() : Language;
        }
        /// <summary>
        /// Setting the current value again does nothing. A new value moves the matching merged
        /// dictionary to the end of MergedDictionaries, where WPF resource lookup checks first, so
        /// its entries override the same keys in other dictionaries.
        /// </summary>
        public static string Language {
            get {
                return language;
            }
            set {
                if (language != value) {
                    language = value;
                    List<System.Windows.ResourceDictionary> dictionaries = new List<System.Windows.ResourceDictionary>();
                    foreach (System.Windows.ResourceDictionary mergedDictionary in System.Windows.Application.Current.Resources.MergedDictionaries) {
                        dictionaries.Add(mergedDictionary);
                    }
                    // Looks for a dictionary whose Source text equals the format string filled in
                    // with the language. If there is none, a fixed fallback source is tried. If
                    // that is also missing, the setter returns with the field updated but the
                    // resources unchanged.
                    var sourceUri = string.Format(TextResources.StringTable.GetString80(), language); System.Windows.ResourceDictionary dictionary = dictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(sourceUri));
                    if (dictionary == null) {
                        sourceUri = TextResources.StringTable.GetString81();
                        dictionary = dictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(sourceUri));
                        if (dictionary == null) {
                            return;
                        }
                    }
                    // Removing and then adding moves the dictionary to the end without leaving a
                    // duplicate entry.
                    Current.Resources.MergedDictionaries.Remove(dictionary);
                    Current.Resources.MergedDictionaries.Add(dictionary);
                }
            }
        }
    }
}
namespace One_Click_Firmware_Upgrade.View {
    using System;
    using System.Windows;
    using System.Windows.Input;
    public partial class AboutView : System.Windows.Window {
        public AboutView() {
            InitializeComponent();
        }
        /// <summary>
        /// DragMove throws unless the left button is down, so the check guards it; pressing on the
        /// window's surface drags the borderless window.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }
    }
}
namespace One_Click_Firmware_Upgrade.View {
    using System;
    using System.Windows;
    using System.Windows.Input;
    public partial class MainView : System.Windows.Window {
        public MainView() {
            InitializeComponent();
        }
        /// <summary>
        /// Same drag handling as AboutView: DragMove is called only while the left button is
        /// pressed.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragMove();
            }
        }
    }
}
namespace One_Click_Firmware_Upgrade.ViewModel {
    using One_Click_Firmware_Upgrade.ViewModel.Base;
    using One_Click_Firmware_Upgrade.ViewModel.Command;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows.Input;
    using System.Reflection;
    using System.IO;
    /// <summary>
    /// Exposes a close command, the text of an embedded document and a version string. Closing
    /// works by raising a change notification on windowClosing.
    /// </summary>
    public class AboutViewModel : ViewModelBase {
        private ICommand closeCommand;
        private string documentContent;
        private readonly string version;
        private bool closing;
        /// <summary>
        /// The document is read once here. The entry assembly must carry an
        /// AssemblyInformationalVersionAttribute; otherwise the cast yields null and the
        /// constructor throws.
        /// </summary>
        public AboutViewModel() {
            windowClose = new RelayCommand(ExecuteWindowClose);
            docContent = ReadDocument();
            version = TextResources.StringTable.GetString118()+ ((AssemblyInformationalVersionAttribute)Assembly.GetEntryAssembly().GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute))).InformationalVersion;
        }
        public ICommand windowClose {
            get {
                return closeCommand;
            }
            set {
                closeCommand = value;
            }
        }
        public string docContent {
            get {
                return documentContent;
            }
            set {
                documentContent = value;
            }
        }
        public string projectVersion {
            get {
                return version;
            }
        }
        /// <summary>
        /// The setter raises the notification on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool windowClosing {
            get {
                return closing;
            }
            set {
                closing = value;
                OnPropertyChanged(TextResources.StringTable.GetString119());
            }
        }
        /// <summary>
        /// GetManifestResourceStream returns null for an unknown resource name, and the
        /// StreamReader constructor then throws.
        /// </summary>
        static string ReadDocument() {
            StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(TextResources.StringTable.GetString120()));
            string content = reader.ReadToEnd();
            reader.Close();
            return content;
        }
        private void CloseWindow() {
            windowClosing = true;
        }
        /// <summary>
        /// Handler for the close command; it ends by setting windowClosing to true.
        /// </summary>
        private void ExecuteWindowClose() {
            CloseWindow();
        }
    }
}
namespace UsbFirmware {
    using System;
    using System.Collections.Generic;
    using One_Click_Firmware_Upgrade;
    /// <summary>
    /// Holds the path and size of a firmware file, the sections found by probing known layouts, and
    /// version extraction from the image text.
    /// </summary>
    internal class FirmwareImage {
        private readonly string filePath;
        /// <summary>
        /// Integer division truncates, so a file of 1,536,500 bytes gives 1500.
        /// </summary>
        private readonly long fileSizeKb;
        /// <summary>
        /// Keyed by mode character, '0' or '1', so it holds at most two entries.
        /// </summary>
        private readonly Dictionary<char, FirmwareLayout.FirmwareFileInfo> sections;
        /// <summary>
        /// Used as the data source in place of the file whenever FilePath equals the sentinel
        /// string.
        /// </summary>
        private byte[] imageData;
        public string FilePath() {
            return this.filePath;
        }
        public long FileSizeKb() {
            return this.fileSizeKb;
        }
        public Dictionary<char, FirmwareLayout.FirmwareFileInfo> Sections() {
            return this.sections;
        }
        /// <summary>
        /// sections must exist before LoadSections runs, because LoadSections clears and fills it.
        /// FileInfo.Length throws for a missing file before anything is parsed.
        /// </summary>
        public FirmwareImage(string path) {
            this.filePath = path;
            this.fileSizeKb = new System.IO.FileInfo(this.FilePath()).Length / 1024;
            this.sections = new Dictionary<char, FirmwareLayout.FirmwareFileInfo>();
            this.LoadSections();
        }
        /// <summary>
        /// Returns the whole file, or null when the path is the sentinel or the file cannot be
        /// opened. Convert.ToInt32 throws for files larger than int.MaxValue bytes.
        /// </summary>
        public byte[] ReadFile() {
            if (this.FilePath() == TextResources.StringTable.GetString86()) {
                return null;
            }
            System.IO.FileStream stream;
            try {
                stream = System.IO.File.Open(this.FilePath(), System.IO.FileMode.Open, System.IO.FileAccess.Read);
            } catch (Exception) {
                return null;
            }
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
            int length = Convert.ToInt32(stream.Length);
            byte[] content = reader.ReadBytes(length);
            reader.Close();
            stream.Close();
            return content;
        }
        /// <summary>
        /// Prefers the mode '0' section and falls back to '1'; if neither was parsed, the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public string GetPrimaryVersion() {
            if (!this.Sections().ContainsKey('0')) {
                return this.Sections()['1'].Name;
            }
            return this.Sections()['0'].Name;
        }
        public string ExtractVersion() {
            byte[] data;
            if (this.FilePath() != TextResources.StringTable.GetString86()) {
                data = this.ReadFile();
            } else
            {
                data = this.imageData;
            }
            if (data == null) {
                return TextResources.StringTable.GetString87();
            }
            // The whole image is decoded as UTF-8, so invalid byte sequences become replacement
            // characters. Only a buffer read from disk is cleared afterwards; imageData is left as
            // it was.
            string text = System.Text.Encoding.UTF8.GetString(data);
            if (this.FilePath() != TextResources.StringTable.GetString86()) {
                Array.Clear(data);
            }
            System.Text.RegularExpressions.Regex firstPattern = new System.Text.RegularExpressions.Regex(TextResources.StringTable.GetString88());
            System.Text.RegularExpressions.Regex secondPattern = new System.Text.RegularExpressions.Regex(TextResources.StringTable.GetString89());
            System.Text.RegularExpressions.Regex thirdPattern = new System.Text.RegularExpressions.Regex(TextResources.StringTable.GetString90());
            System.Text.RegularExpressions.Regex preferredPattern = new System.Text.RegularExpressions.Regex(TextResources.StringTable.GetString91());
            System.Text.RegularExpressions.Match firstMatch = firstPattern.Match(text);
            System.Text.RegularExpressions.Match secondMatch = secondPattern.Match(text);
            System.Text.RegularExpressions.Match thirdMatch = thirdPattern.Match(text);
            System.Text.RegularExpressions.Match preferredMatch = preferredPattern.Match(text);
            string version = TextResources.StringTable.GetString92();
            // The order of checks sets the priority (preferred, first, second, third), whatever
            // position each match has in the text.
            if (preferredMatch.Success) {
                version = preferredMatch.Value;
            } else if (firstMatch.Success) {
                version = firstMatch.Value;
            } else if (secondMatch.Success) {
                version = secondMatch.Value;
            } else if (thirdMatch.Success) {
                version = thirdMatch.Value;
            }
            // The found version is cut at the first match of the end pattern. If that pattern does
            // not match, Match.Index is 0 and the result is an empty string.
            if (version != TextResources.StringTable.GetString92()) {
                System.Text.RegularExpressions.Regex endPattern = new System.Text.RegularExpressions.Regex(TextResources.StringTable.GetString93());
                int endIndex = endPattern.Match(version).Index;
                return version.Remove(endIndex);
            }
            return TextResources.StringTable.GetString94();
        }
        /// <summary>
        /// With no data, sections stays empty, and GetPrimaryVersion then throws.
        /// </summary>
        private void LoadSections() {
            this.Sections().Clear();
            byte[] data;
            byte[] versionBytes = new byte[4];
            byte[] header = new byte[5];
            string version;
            if (this.FilePath() != TextResources.StringTable.GetString86()) {
                data = this.ReadFile();
            } else
            {
                data = this.imageData;
            }
            if (data == null) {
                return;
            }
            int size;
            // Each known layout whose minimum size fits the file is probed. A later layout resolving
            // to the same mode replaces the earlier one.
            for (var mapIndex = 0; mapIndex < FirmwareLayout.KnownDeviceMaps.Count; mapIndex++) {
                // Only layouts whose Kilobytes value is at most the file size in KB are probed.
                if (this.FileSizeKb() >= FirmwareLayout.KnownDeviceMaps[mapIndex].Kilobytes) {
                    // The 5 bytes at the layout's boot start address are tested as a header.
                    Array.Copy(data, FirmwareLayout.KnownDeviceMaps[mapIndex].BootStartAddress, header, 0, 5);
                    if (TryParseHeader(header, out size)) {
                        // The 4 bytes at the app start address are decoded as UTF-8 to give the
                        // version name.
                        Array.Copy(data, FirmwareLayout.KnownDeviceMaps[mapIndex].AppStartAddress, versionBytes, 0, 4);
                        version = System.Text.Encoding.UTF8.GetString(versionBytes);
                        // The byte at the app end address selects the mode. Any value other than
                        // '0' or '1' is replaced: size 786944 gives '1' and every other size gives
                        // '0'.
                        char mode = Convert.ToChar(data[FirmwareLayout.KnownDeviceMaps[mapIndex].AppEndAddress]);
                        if (mode != '0' && mode != '1') {
                            if (size == 786944) {
                                mode = '1';
                            } else {
                                mode = '0';
                            }
                        }
                        // PageSize stores the layout's Kilobytes value. A later layout that
                        // resolves to the same mode overwrites this entry.
                        this.Sections()[mode] = new FirmwareLayout.FirmwareFileInfo { PageSize = FirmwareLayout.KnownDeviceMaps[mapIndex].Kilobytes, Name = version, Size = size };
                    }
                }
            }
        }
        /// <summary>
        /// Returns false unless byte 0 is 0xEA. Bytes 1-2 and 3-4 are read as little-endian 16-bit
        /// numbers, and the second is shifted left 4 bits and ORed with the first. For example, EA
        /// 00 10 02 00 gives low 4096 and high 2, so 2 &lt;&lt; 4 = 32 and the size is 4096 | 32 =
        /// 4128. Because OR is used rather than addition, overlapping bits do not carry.
        /// </summary>
        public static bool TryParseHeader(byte[] header, out int size) {
            size = 0;
            if (header[0] != 0xEA) {
                return false;
            }
            int low = header[2] << 8 | header[1];
            int high = header[4] << 8 | header[3];
            size = high << 4 | low;
            return true;
        }
    }
}
