/*
 * Builds vendor control transfers that take a WinUSB device through a firmware update, one method
 * per request code. Most requests fill a small packet. Byte 0 is a length, byte 1 repeats the
 * request code, later bytes carry big-endian arguments, and a two's-complement checksum is added.
 * Most host-to-device requests send the first byte-0 bytes and then zero the buffer. The three
 * device-to-host requests keep the filled buffer in ResponseBuffer, which ParseResponseText and
 * ParseResponseLength decode and then zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UsbFirmware
{
    internal class UsbCommander
    {
        /// <summary>
        /// Each code goes into the setup packet's request field and is also copied into byte 1 of
        /// the data packet.
        /// </summary>
        internal enum UsbRequest
        {
            ReadInfo = 0x08,
            SetAddress = 0x06,
            ReadStatus = 0x09,
            SelectBank = 0x20,
            SetAddressRange = 0x07,
            SendData = 0x13,
            SetSegment = 0x1d,
            SetParameters = 0x19,
            WriteBuffer = 0x10,
            ProgramPage = 0x22
        }

        /// <summary>
        /// These setup fields belong to the instance and each request overwrites them, so calls on
        /// one instance must not overlap.
        /// </summary>
        private byte _ReqType, _Req;
        private int _Value, _Index;
        private byte[] _Data;
        private int _Len;
        private readonly WinUSBNet.USBDevice _USBdevice;
        private byte[] dataArray;
        /// <summary>
        /// A scratch list reused by ParseResponseText, which clears it at the start of each call.
        /// </summary>
        private List<byte> str = new List<byte>();
        

        /// <summary>
        /// Holds the same array that was passed to the last successful device-to-host transfer. Any
        /// parse method that is given this array zeroes it, so each reply can be parsed only once.
        /// </summary>
        public byte[] ResponseBuffer
        {
            get { return dataArray; }
            private set { dataArray = value; }
        }

        public WinUSBNet.USBDevice UsbDevice()
        {
            return _USBdevice;
        }

        /// <summary>
        /// initialize of WinUSB
        /// </summary>
        /// <param name="USBdeviceInfo"></param>
        public UsbCommander(WinUSBNet.USBDevice USBdeviceInfo)
        {
            _USBdevice = USBdeviceInfo;
        }

        /// <summary>
        /// The checksum is the negated byte sum, wrapping at 256. For example, 0x03 + 0x08 = 0x0B
        /// gives 0xF5, and 0x0B + 0xF5 = 0x100, which wraps to 0. The packet bytes then total zero
        /// modulo 256, as long as the checksum slot was zero when summed.
        /// </summary>
        private byte CheckSum(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data)
            {
                sum += (byte)(b & 0xff);
            };
            sum = (byte)(~sum + 1);
            return sum;
        }

        /// <summary>
        /// ReadInfo request, the returned buffer is kept in ResponseBuffer
        /// </summary>
        /// <returns>bool</returns>
        public bool ReadDeviceInfo()
        {
            // 0xC1 is a vendor, device-to-host request, so the device fills _Data and ResponseBuffer
            // then holds the reply.
            _ReqType = 0xc1;
            _Req = (byte)UsbRequest.ReadInfo;
            _Value = 0xffff;
            _Index = 0xffff;
            _Data = new byte[64];
            _Data[0] = 0x03;
            _Data[1] = (byte)UsbRequest.ReadInfo;
            _Data[63] = CheckSum(_Data);
            _Len = _Data.Length;
            // Any exception from the transfer becomes a plain false, and the exception itself is
            // not passed on to the caller.
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            // ResponseBuffer is updated only on success; after a failure it still holds the previous
            // reply.
            ResponseBuffer = _Data;
            return true;
        }

        /// <summary>
        /// SetAddress request, the returned buffer is kept in ResponseBuffer
        /// </summary>
        /// <param name="address">address to set</param>
        /// <returns>bool</returns>
        public bool LastTransferBuffer(int address)
        {
            _ReqType = 0xc1;
            _Req = (byte)UsbRequest.SetAddress;
            _Value = address;
            _Index = 0xffff;
            // The address goes out big-endian in bytes 2 and 3, so 0x1234 gives 0x12, 0x34. Only
            // its low 16 bits fit the packet, though _Value carries the full int.
            _Data = new byte[11] {
                    0x05, (byte)UsbRequest.SetAddress, (byte)(address >> 8 & 0xff), (byte) (address & 0xff), 0x0, 0x0, 0x0, 0x0,
                    0x0, 0x0, 0x0
                };
            _Data[10] = CheckSum(_Data);
            // All 11 bytes are transferred here, unlike the host-to-device requests, which send
            // only _Data[0] bytes.
            _Len = _Data.Length;
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            ResponseBuffer = _Data;
            return true;
        }

        /// <summary>
        /// ReadStatus request
        /// </summary>
        /// <returns>succeed or not</returns>
        public bool ReadStatus()
        {
            // 0x41 is a vendor request sent host-to-device to the interface. The device only reads
            // the buffer, so the buffer is zeroed afterwards rather than kept.
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.ReadStatus;
            _Value = 0x0;
            _Index = 0x0;
            _Data = new byte[11] {
                    0x03, (byte)UsbRequest.ReadStatus, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0,
                    0x0, 0x0, 0x0
                };
            _Data[10] = CheckSum(_Data);
            // With _Data[0] = 3, only bytes 0 to 2 are transferred: the length, the request code
            // and a zero.
            _Len = _Data[0];
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(_Data);
            return true;
        }

        /// <summary>
        /// SelectBank request
        /// </summary>
        /// <param name="bank">bank no.</param>
        /// <returns>succeed or not</returns>
        public bool SelectBank(int bank)
        {
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.SelectBank;
            _Value = 0x0;
            _Index = 0x0;
            // bank is cut to its low byte, so 257 is sent as 1.
            _Data = new byte[11] {
                    0x04, (byte)UsbRequest.SelectBank, (byte)bank, 0x0, 0x0, 0x0, 0x0, 0x0,
                    0x0, 0x0, 0x0
                };
            _Data[10] = CheckSum(_Data);
            _Len = _Data[0];
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(_Data);
            return true;
        }


        /// <summary>
        /// SetAddressRange request with start and end
        /// </summary>
        /// <param name="start">start no.</param>
        /// <param name="end">end no.</param>
        /// <returns>succeed or not</returns>
        public bool SetAddressRange(int start, int end)
        {
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.SetAddressRange;
            _Value = 0x0;
            _Index = 0x0;
            // For example, start 0x0100 and end 0x7FFF give the bytes 01 00 7F FF after the length
            // and code. A length of 7 sends bytes 0 to 6.
            _Data = new byte[11] {
                    0x07, (byte)UsbRequest.SetAddressRange, (byte)(start >> 8 & 0xff), (byte) (start & 0xff),
                    (byte)(end >> 8 & 0xff), (byte) (end & 0xff), 0x0, 0x0,
                    0x0, 0x0, 0x0
                };
            _Data[10] = CheckSum(_Data);
            _Len = _Data[0];
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(_Data);
            return true;
        }

        /// <summary>
        /// Sending data with specific size to the device
        /// </summary>
        /// <param name="package">put a certain package size</param>
        /// <returns>succeed or not</returns>
        public bool SendDataBlock(byte[] package)
        {
            // The caller's package must hold the byte count to send in byte 0 and must have at
            // least two bytes. Byte 1 and the last byte are overwritten, and after a successful
            // send the whole array is zeroed. After a failure it keeps the written code and
            // checksum.
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.SendData;
            _Value = 0x0;
            _Index = 0x0;
            package[1] = (byte)UsbRequest.SendData;
            package[package.Length - 1] = CheckSum(package);
            _Len = package[0];
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, package, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(package);
            return true;
        }

        /// <summary>
        /// SetSegment request
        /// </summary>
        /// <param name="segment">segment no.</param>
        /// <returns>succeed or not</returns>
        public bool SetSegment(int segment)
        {
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.SetSegment;
            _Value = 0x0;
            _Index = 0x0;
            // A length of 5 sends the length, the code, the segment's high byte, its low byte, and
            // a single zero.
            _Data = new byte[11] {
                    0x05, (byte)UsbRequest.SetSegment, (byte)(segment >> 8 & 0xff), (byte) (segment & 0xff), 0x0, 0x0, 0x0, 0x0,
                    0x0, 0x0, 0x0
                };
            _Data[10] = CheckSum(_Data);
            _Len = _Data[0];
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(_Data);
            return true;
        }

        /// <summary>
        /// SetParameters request, both bytes are sent in the value field
        /// </summary>
        /// <param name="high">high byte</param>
        /// <param name="low">low byte</param>
        /// <returns>succeed or not</returns>
        public bool SetParameters(byte high, byte low)
        {
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.SetParameters;
            // Both bytes travel in the setup value rather than in the data. For example, high 0x12
            // and low 0x34 give 0x1234. The data stage is two zero bytes.
            _Value = high << 8 | low;
            _Index = 0x0;
            _Data = new byte[2] { 0x0, 0x0 };
            _Len = _Data.Length;
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(_Data);
            return true;
        }

        /// <summary>
        /// WriteBuffer request
        /// </summary>
        /// <param name="data">data to send</param>
        /// <param name="value">value field of the request</param>
        /// <param name="index">index field of the request</param>
        /// <returns>succeed or not</returns>
        public bool WriteBuffer(byte[] data, int value, int index)
        {
            // The value and index come straight from the arguments and the _Value and _Index
            // fields are left untouched. The whole array is sent, and the caller's array is zeroed
            // after a successful transfer.
            _ReqType = 0x41;
            _Req = (byte)UsbRequest.WriteBuffer;
            _Len = data.Length;
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, value, index, data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            Array.Clear(data);
            return true;
        }

        public string ParseResponseText(byte[] data)
        {
            str.Clear();
            // The length comes from byte 0 and is capped at 64. The array must hold at least that
            // many bytes minus one, or the loop throws.
            int length = data[0];
            if (length > 64)
            {
                length = 64;
            }
            // Bytes 0 and 1 and the byte at length - 1 are skipped. For example, data[0] = 6
            // copies bytes 2, 3 and 4, and data[0] of 3 or less yields an empty string.
            for (int i = 2; i < length - 1; i++)
            {
                str.Add(data[i]);
            }
            // Zeroing the input here does not affect decoding, because the bytes were already
            // copied into str.
            Array.Clear(data);
            string str1 = Encoding.UTF8.GetString(str.ToArray());
            // Text after the first NUL character is dropped, so zero padding inside the copied
            // range does not reach the caller.
            int index = str1.IndexOf('\0');
            if (index >= 0)
            {
                return str1.Remove(index);
            }
            else
            {
                return str1;
            }
        }

        /// <summary>
        /// transfer data to integer
        /// </summary>
        /// <param name="data">data that you want to transfer</param>
        /// <returns>number that a byte array represent</returns>
        public int ParseResponseLength(byte[] data)
        {
            int ans;
            // When bytes 2 and 3 read as 0x860C, byte 0 is returned. Otherwise bytes 4 and 5 are
            // read big-endian, so 0x01 and 0x40 give 320. The input array is zeroed either way.
            if ((data[2] << 8 | data[3]) == 0x860c)
            {
                ans = data[0];
            }
            else
            {
                ans = data[4] << 8 | data[5];
            }
            Array.Clear(data);
            return ans;
        }

        /// <summary>
        /// ProgramPage request
        /// </summary>
        /// <param name="adr">flash address</param>
        /// <param name="length">data length</param>
        /// <returns>succeed or not</returns>
        public bool ProgramPage(int adr, byte length)
        {
            _ReqType = 0xC1;
            _Req = (byte)UsbRequest.ProgramPage;
            // For addresses above 16 bits, the low 16 bits go in the value, and bits 16 to 19 are
            // shifted into bits 12 to 15 of the index on top of 0x8000. For example, 0x2ABCD gives
            // value 0xABCD and index 0xA000. Bits above 19 are dropped.
            if (adr > 0xffff)
            {
                _Value = adr & 0xffff;
                _Index = 0x8000 + ((adr & 0xf0000) >> 4);
            }
            else
            {
                _Value = adr;
                _Index = 0x8000;
            }
            _Data = new byte[64];
            _Data[0] = length;
            _Data[1] = (byte)UsbRequest.ProgramPage;
            // length must be 1 to 64. With 0 the index is -1, and the exception is thrown here,
            // outside the try.
            _Data[length - 1] = CheckSum(_Data);
            // All 64 bytes are transferred whatever length says, so the device can fill the whole
            // buffer in its reply.
            _Len = _Data.Length;
            try
            {
                UsbDevice().ControlTransfer(_ReqType, _Req, _Value, _Index, _Data, _Len);
            }
            catch (Exception)
            {
                return false;
            }
            // The 64-byte reply is kept in ResponseBuffer for the caller to parse.
            ResponseBuffer = _Data;
            return true;
        }
    }
}
