namespace UsbFirmware {
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;
    /// <summary>
    /// A failed WinUSB or Win32 call. It is a WinUSBNet.USBException, so callers of USBDevice
    /// catch it under that name.
    /// </summary>
    internal class UsbException : WinUSBNet.USBException {
        public UsbException(string message) : base(message) {
        }
        public UsbException(string message, Exception innerException) : base(message, innerException) {
        }
        /// <summary>
        /// Adds the last Win32 error of the call that just failed.
        /// </summary>
        public static UsbException A(string message) {
            return A(message, Marshal.GetLastWin32Error());
        }
        public static UsbException A(string message, int errorCode) {
            return new UsbException(message, new Win32Exception(errorCode));
        }
    }
    internal static class NativeFileApi {
        /// <summary>
        /// kernel32 CreateFile, used to open a device path.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle A(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    }
    /// <summary>
    /// The IAsyncResult of one overlapped transfer; WinUsbDevice completes it through A, either
    /// inline or from the I/O thread.
    /// </summary>
    internal class AsyncTransfer : IAsyncResult {
        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);
        private bool completed;
        private bool completedSynchronously;
        private Exception error;
        private int bytesTransferred;
        public object AsyncState => null;
        public WaitHandle AsyncWaitHandle => this.waitHandle;
        public bool CompletedSynchronously => this.completedSynchronously;
        public bool IsCompleted => this.completed;
        public void A(bool completedSynchronously, Exception error, int bytesTransferred, bool fromIoThread) {
            this.completedSynchronously = completedSynchronously;
            this.error = error;
            this.bytesTransferred = bytesTransferred;
            this.completed = true;
            this.waitHandle.Set();
        }
    }
    [AttributeUsage(AttributeTargets.Struct)]
    internal class FlagAttribute : Attribute {
        public FlagAttribute(int value) {
        }
    }
}
