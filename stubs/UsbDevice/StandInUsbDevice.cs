// Stand-in for a connected device, which can't be had here: a WinUSBNet.USBDevice that keeps a
// register map, a flash array and a device name, and answers UsbCommander's control requests the
// way its parsers read them. Only the test project compiles it.
using System;
using System.Collections.Generic;
using System.Text;
using WinUSBNet;

namespace Stubs
{
    public class StandInUsbDevice : USBDevice
    {
        public readonly Dictionary<int, int> Registers = new Dictionary<int, int>();
        public readonly byte[] Flash;
        public string Name;
        public bool Unplugged;

        public StandInUsbDevice(string name, int flashSize)
        {
            Name = name;
            Flash = new byte[flashSize];
            // Erased flash reads 0xFF.
            Array.Fill(Flash, (byte)0xFF);
            Descriptor = new USBDeviceDescriptor(64);
        }

        public override void ControlTransfer(byte requestType, byte request, int value, int index, byte[] buffer, int length)
        {
            if (Unplugged)
            {
                throw new USBException("The device is unplugged.");
            }
            switch (request)
            {
                case 0x08:
                    // ReadInfo: length, request code, the name, then a checksum byte.
                    byte[] name = Encoding.UTF8.GetBytes(Name);
                    Array.Clear(buffer);
                    buffer[0] = (byte)(name.Length + 3);
                    buffer[1] = request;
                    name.CopyTo(buffer, 2);
                    break;
                case 0x06:
                    // Register read: the address in bytes 2-3, the value back in bytes 4-5.
                    int register = Registers.GetValueOrDefault(buffer[2] << 8 | buffer[3]);
                    buffer[4] = (byte)(register >> 8);
                    buffer[5] = (byte)register;
                    break;
                case 0x07:
                    // Register write: the address in bytes 2-3, the value in bytes 4-5.
                    Registers[buffer[2] << 8 | buffer[3]] = buffer[4] << 8 | buffer[5];
                    break;
                case 0x22:
                    // Flash read: the low 16 address bits in value, bits 16-19 in index bits 12-15.
                    int address = value | (index - 0x8000) << 4;
                    Array.Copy(Flash, address, buffer, 0, Math.Min(length, Flash.Length - address));
                    break;
            }
        }
    }
}
