/*
 * Checks FirmwareLayout.CalculateWriteRegion by pairing a device page table with a firmware image.
 * The table comes from an entry at map 1 of the device flash, loaded through
 * FirmwareUpdater.LoadPageTable. The image holds an entry at map 0 with mode '0'. Each row varies
 * the device mode and size, the image size and the large flag, then checks the page count and page
 * size of the range.
 */
using System.IO;
using Stubs;
using UsbFirmware;
using Xunit;

namespace One_Click_Firmware_Upgrade.Tests
{
    public class FirmwareLayoutTests
    {
        private static FirmwareLayout.MemoryRange Calculate(char deviceMode, int deviceSize, int imageSize, bool isLarge)
        {
            StandInUsbDevice device = new StandInUsbDevice("D001", 0x70000);
            ImageData.WriteEntry(device.Flash, FirmwareLayout.KnownDeviceMaps[1], "D001", (byte)deviceMode, deviceSize);
            FirmwareUpdater updater = new FirmwareUpdater(device);
            // The updater must have its page table loaded before CalculateWriteRegion can compare
            // device sizes against the image.
            updater.LoadPageTable();

            byte[] data = new byte[64 * 1024];
            ImageData.WriteEntry(data, FirmwareLayout.KnownDeviceMaps[0], "V123", (byte)'0', imageSize);
            string path = ImageData.CreateFile(data);
            try
            {
                return FirmwareLayout.CalculateWriteRegion(updater, new FirmwareImage(path), isLarge, false);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Worked rows: the device size 0x90200 and image size 0x88200 give 32 pages, bounded by
        /// the smaller 0x88200. The device size 0x84200 gives 16 pages. Both use the image's page
        /// size of 64.
        /// </summary>
        [Theory]
        // A small device always writes 0 pages of 512.
        [InlineData('0', 0x90200, 0x88200, false, 0, 512)]
        // The smaller of device and image size bounds the write; the page size is the image's.
        [InlineData('0', 0x90200, 0x88200, true, 32, 64)]
        [InlineData('1', 0x84200, 0x88200, true, 16, 64)]
        // An image of 0x80200 takes pages of 512.
        [InlineData('0', 0x90200, 0x80200, true, 0, 512)]
        public void CalculateWriteRegion_BoundsTheWriteByTheSmallerSize(char deviceMode, int deviceSize, int imageSize, bool isLarge, int pageCount, int pageSize)
        {
            FirmwareLayout.MemoryRange range = Calculate(deviceMode, deviceSize, imageSize, isLarge);

            Assert.Equal(pageCount, range.PageCount);
            Assert.Equal(pageSize, range.PageSize);
        }
    }
}
