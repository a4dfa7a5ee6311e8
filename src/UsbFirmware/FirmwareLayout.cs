/*
 * Holds the shared user-facing error texts, a table of memory addresses per device size, and the
 * calculation of the flash region a firmware write covers. CalculateWriteRegion reads the
 * updater's page table and the image's sections, both keyed by the characters '0' and '1'. It
 * returns a page count, counted in 1024-byte steps above address 0x80200, and a page size.
 */
using System.Collections.Generic;
using System.Resources;
using System.Windows;

namespace UsbFirmware
{
    static internal class FirmwareLayout
    {
        internal const string FirmwareNotFoundMessage = "Cannot find firmware file!";
        internal const string VersionTextMissingMessage = "No version text in the file!";
        internal const string IncorrectFirmwareMessage = "Incorrect firmeware file imported!";
        internal const string NotIspFileMessage = "Not an ISP file!";
        internal const string IspFileNotFoundMessage = "Cannot find ISP file!";
        internal const string VersionReadFailedMessage = "Cannot get firmware version!";
        internal const string UpdateFailedMessage = "Update process failed!";
        internal const string DeviceMismatchMessage = "Device does not match!";

        /// <summary>
        /// When isLarge is false the result is always a PageCount of 0 and a PageSize of 512,
        /// whatever the inputs.
        /// </summary>
        internal static MemoryRange CalculateWriteRegion(FirmwareUpdater isp, FirmwareImage frimware, bool isLarge, bool isHidFile)
        { 
            MemoryRange flashAttribute = new MemoryRange();
            if (isLarge)
            {
                int FWsize;
                // Page '0' is preferred and page '1' is the fallback. If the page table has
                // neither key, the indexer throws KeyNotFoundException.
                if (isp.Pages().ContainsKey('0'))
                {
                    FWsize = isp.Pages()['0'].Size;
                }
                else
                {
                    FWsize = isp.Pages()['1'].Size;
                }
                if (isHidFile)
                {
                    if(frimware.Sections().ContainsKey('0'))
                    {
                        flashAttribute.PageSize = 512;
                        int bootAdr;
                        // bootAdr is the smaller of the device page size and the image section
                        // size. When they are equal, both branches give the same value.
                        if (FWsize >= frimware.Sections()['0'].Size)
                        {
                            bootAdr = frimware.Sections()['0'].Size;
                        }
                        else
                        {
                            bootAdr = FWsize;
                        }
                        // For example, a bootAdr of 0xA0200 gives (0xA0200 - 0x80200) / 1024 =
                        // 0x20000 / 1024 = 128. A bootAdr below 0x80200 gives zero or a negative
                        // count, because integer division truncates toward zero.
                        flashAttribute.PageCount = (bootAdr - 0x80200) / 1024;
                    }
                    else
                    {
                        // This branch needs section '1' to be present, and it applies when the
                        // file size in KB equals the section's page size and that many KB placed
                        // above 0x80200 run past the section's end.
                        if(frimware.FileSizeKb() == frimware.Sections()['1'].PageSize && (frimware.Sections()['1'].PageSize * 1024 + 0x80200 > frimware.Sections()['1'].Size))
                        {
                            flashAttribute.PageSize = 512;
                            // For example, Size 0xA1200 and PageSize 256 pass the test above,
                            // since 0x40000 + 0x80200 = 0xC0200 is greater than 0xA1200. Then
                            // bootAdr = 0xA1200 - 128 * 1024 = 0x81200, and PageCount = 0x1000 /
                            // 1024 = 4.
                            int bootAdr = frimware.Sections()['1'].Size - frimware.Sections()['1'].PageSize / 2 * 1024;
                            flashAttribute.PageCount = (bootAdr - 0x80200) / 1024;
                            return flashAttribute;
                        }
                        // Any section size other than these two matches no case, and the struct
                        // keeps its defaults of 0 pages of size 0.
                        switch (frimware.Sections()['1'].Size)
                        {
                            case 0xa1200:
                                flashAttribute.PageCount = 128;
                                flashAttribute.PageSize = 256;
                                break;
                            case 0xc0200:
                                flashAttribute.PageCount = 0;
                                flashAttribute.PageSize = 512;
                                break;
                        }
                    }                    
                }
                else
                {
                    int bootAdr;
                    // The non-HID path indexes section '0' without checking for it first, so an
                    // image without that section throws KeyNotFoundException.
                    if (FWsize > frimware.Sections()['0'].Size)
                    {
                        bootAdr = frimware.Sections()['0'].Size;
                    }
                    else
                    {
                        bootAdr = FWsize;
                    }
                    flashAttribute.PageCount = (bootAdr - 0x80200) / 1024;
                    // A section that ends exactly at 0x80200 gets page size 512, and its count is
                    // 0 or less because bootAdr cannot exceed 0x80200. Any other section size uses
                    // that section's own page size.
                    if (frimware.Sections()['0'].Size == 0x80200)
                    {
                        flashAttribute.PageSize = 512;
                    }
                    else
                    {
                        flashAttribute.PageSize = frimware.Sections()['0'].PageSize;
                    }
                }
            }
            else
            {
                flashAttribute.PageCount = 0;
                flashAttribute.PageSize = 512;
            }
            return flashAttribute;
        }

        /// <summary>
        /// In every entry BootStartAddress is AppStartAddress + 8. Two entries share 256 KB with
        /// different addresses, so a search by Kilobytes alone returns the 0x3ffd8 entry first.
        /// </summary>
        internal static List<DeviceMemoryMap> KnownDeviceMaps = new List<DeviceMemoryMap>()
            {
                new DeviceMemoryMap() { Kilobytes = 64, AppStartAddress =  0xffd8, AppEndAddress = 0xfede, BootStartAddress = 0xffe0},
                new DeviceMemoryMap() { Kilobytes = 128, AppStartAddress = 0x1ffd8, AppEndAddress = 0x1fede, BootStartAddress = 0x1ffe0},
                new DeviceMemoryMap() { Kilobytes = 256, AppStartAddress = 0x3ffd8, AppEndAddress = 0x3fede, BootStartAddress = 0x3ffe0},
                new DeviceMemoryMap() { Kilobytes = 256, AppStartAddress = 0x2ffd8, AppEndAddress = 0x2fede, BootStartAddress = 0x2ffe0},
                new DeviceMemoryMap() { Kilobytes = 512, AppStartAddress = 0x6ffd8, AppEndAddress = 0x6fede, BootStartAddress = 0x6ffe0}
            };

        public struct DeviceMemoryMap
        {
            public int Kilobytes;
            public int AppStartAddress;
            public int AppEndAddress;
            public int BootStartAddress;
        }

        /// <summary>
        /// A MemoryRange that is never assigned is 0 pages of size 0, which is what
        /// CalculateWriteRegion returns when no size case matches.
        /// </summary>
        public struct MemoryRange
        {
            public int PageCount;
            public int PageSize;
        }

        public struct FirmwareFileInfo
        {
            public string Name;
            public int PageSize;
            public int Size;
        }
    }
}
