/*
 * Checks that FirmwareImage finds the entries written at known device maps inside a firmware file.
 * Entries are keyed by mode character, and a mode byte other than '0' or '1' is replaced by a mode
 * inferred from the size. When two maps share a mode, the later map wins. ImageData writes each
 * entry into a byte buffer and then into a temporary file.
 */
using System.IO;
using UsbFirmware;
using Xunit;

namespace One_Click_Firmware_Upgrade.Tests
{
    public class FirmwareImageTests
    {
        /// <summary>
        /// The file is deleted before any test calls Sections, so everything checked must already
        /// have been read by the constructor.
        /// </summary>
        private static FirmwareImage Load(byte[] data)
        {
            string path = ImageData.CreateFile(data);
            try
            {
                return new FirmwareImage(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReadsTheSectionAtAKnownMap()
        {
            // 64 KiB holds map 0. A 1024-byte file holds none, as the last test shows.
            byte[] data = new byte[64 * 1024];
            ImageData.WriteEntry(data, FirmwareLayout.KnownDeviceMaps[0], "V123", (byte)'1', 0x80200);

            FirmwareImage image = Load(data);

            Assert.Equal(new[] { '1' }, image.Sections().Keys);
            FirmwareLayout.FirmwareFileInfo section = image.Sections()['1'];
            Assert.Equal("V123", section.Name);
            Assert.Equal(0x80200, section.Size);
            Assert.Equal(64, section.PageSize);
            Assert.Equal("V123", image.GetPrimaryVersion());
        }

        /// <summary>
        /// Mode byte 0x00 is neither '0' nor '1', so the size decides: 786944 (0xC0200) gives '1'
        /// and 0x80200 gives '0'.
        /// </summary>
        [Theory]
        [InlineData(786944, '1')]
        [InlineData(0x80200, '0')]
        public void InfersTheModeFromTheSizeWhenTheModeByteIsNeither(int size, char expected)
        {
            byte[] data = new byte[64 * 1024];
            ImageData.WriteEntry(data, FirmwareLayout.KnownDeviceMaps[0], "V123", 0x00, size);

            Assert.Equal(new[] { expected }, Load(data).Sections().Keys);
        }

        [Fact]
        public void KeepsTheLaterOfTwoMapsWithTheSameMode()
        {
            // 128 KiB is needed to hold map 1 as well as map 0.
            byte[] data = new byte[128 * 1024];
            ImageData.WriteEntry(data, FirmwareLayout.KnownDeviceMaps[0], "V064", (byte)'0', 0x80200);
            ImageData.WriteEntry(data, FirmwareLayout.KnownDeviceMaps[1], "V128", (byte)'0', 0x90200);

            FirmwareImage image = Load(data);

            Assert.Equal(new[] { '0' }, image.Sections().Keys);
            // Both entries carry mode '0'. The map 1 entry, read later, replaces the map 0 entry,
            // so its name becomes the primary version.
            Assert.Equal("V128", image.GetPrimaryVersion());
        }

        [Fact]
        public void AFileTooSmallForAnyMapHasNoSection()
        {
            Assert.Empty(Load(new byte[1024]).Sections());
        }
    }
}
