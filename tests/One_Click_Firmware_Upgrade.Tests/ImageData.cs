using System.IO;
using System.Text;
using UsbFirmware;

namespace One_Click_Firmware_Upgrade.Tests
{
    // Lays out one entry of a known map (name, mode byte, 0xEA header) in an image or flash array.
    internal static class ImageData
    {
        public static void WriteEntry(byte[] target, FirmwareLayout.DeviceMemoryMap map, string name, byte mode, int size)
        {
            Encoding.UTF8.GetBytes(name).CopyTo(target, map.AppStartAddress);
            target[map.AppEndAddress] = mode;
            // TryParseHeader reads size = high << 4 | low, both little-endian words.
            int low = size & 0xffff;
            int high = (size >> 16) << 12;
            new byte[] { 0xEA, (byte)low, (byte)(low >> 8), (byte)high, (byte)(high >> 8) }.CopyTo(target, map.BootStartAddress);
        }

        public static string CreateFile(byte[] data)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
