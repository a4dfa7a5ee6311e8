/*
 * Tests FirmwareUpdater against a StandInUsbDevice. The device exposes a name, a register map, a
 * flash byte array and an Unplugged switch. The tests cover reading the name and the status,
 * building the page table from entries at the known flash maps, and the static MatchesConfigEntry
 * check. An unplugged device gives a fallback value or false rather than an exception.
 */
using Stubs;
using TextResources;
using UsbFirmware;
using Xunit;

namespace One_Click_Firmware_Upgrade.Tests
{
    public class FirmwareUpdaterTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test starts with a fresh device and
        /// empty flash.
        /// </summary>
        private readonly StandInUsbDevice device = new StandInUsbDevice("D001", 0x70000);

        [Fact]
        public void ReadDeviceName_ReturnsTheDeviceName()
        {
            Assert.Equal("D001", new FirmwareUpdater(device).ReadDeviceName());
        }

        [Fact]
        public void ReadDeviceName_ReturnsTheFailureTextWhenUnplugged()
        {
            device.Unplugged = true;

            // Failure comes back as the text from StringTable, not as an exception.
            Assert.Equal(StringTable.GetString95(), new FirmwareUpdater(device).ReadDeviceName());
        }

        [Fact]
        public void ReadStatus_ReadsTheFirstRegisterAndFallsBackToTheSecond()
        {
            // A nonzero value at 35088 is returned directly. The second step zeroes it, and the
            // value at 35324 is returned instead.
            device.Registers[35088] = 3;
            Assert.Equal(3, new FirmwareUpdater(device).ReadStatus());

            device.Registers[35088] = 0;
            device.Registers[35324] = 161;
            Assert.Equal(161, new FirmwareUpdater(device).ReadStatus());

            device.Unplugged = true;
            // When the device is unplugged, ReadStatus returns -1.
            Assert.Equal(-1, new FirmwareUpdater(device).ReadStatus());
        }

        [Fact]
        public void LoadPageTable_KeysTheDeviceMapsByModeAndSkipsAnErasedName()
        {
            ImageData.WriteEntry(device.Flash, FirmwareLayout.KnownDeviceMaps[1], "D001", (byte)'1', 0xa1200);
            // An erased name is skipped even where a key and header stand.
            ImageData.WriteEntry(device.Flash, FirmwareLayout.KnownDeviceMaps[0], "D000", (byte)'0', 0x90200);
            // Overwrites the start of map 0's application area with erased bytes. Its entry is
            // dropped even though the mode key and size remain.
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.CopyTo(device.Flash, FirmwareLayout.KnownDeviceMaps[0].AppStartAddress);
            FirmwareUpdater updater = new FirmwareUpdater(device);

            Assert.True(updater.LoadPageTable());

            Assert.Equal(new[] { '1' }, updater.Pages().Keys);
            FirmwareLayout.FirmwareFileInfo page = updater.Pages()['1'];
            Assert.Equal("D001", page.Name);
            Assert.Equal(0xa1200, page.Size);
            // An entry at map 1 reports a page size of 128.
            Assert.Equal(128, page.PageSize);
        }

        [Fact]
        public void LoadPageTable_KeepsTheLaterOfTwoMapsWithTheSameKey()
        {
            ImageData.WriteEntry(device.Flash, FirmwareLayout.KnownDeviceMaps[0], "D000", (byte)'0', 0x90200);
            // A key other than '0' or '1' is stored as '0' too.
            ImageData.WriteEntry(device.Flash, FirmwareLayout.KnownDeviceMaps[4], "D004", (byte)'x', 0xc0200);
            FirmwareUpdater updater = new FirmwareUpdater(device);

            Assert.True(updater.LoadPageTable());

            Assert.Equal(new[] { '0' }, updater.Pages().Keys);
            // Mode 'x' falls back to key '0'. Map 4 is read after map 0, so D004 replaces D000.
            Assert.Equal("D004", updater.Pages()['0'].Name);
        }

        [Fact]
        public void LoadPageTable_FailsWhenTheNameCannotBeRead()
        {
            device.Unplugged = true;

            // A failed name read makes LoadPageTable return false rather than throw.
            Assert.False(new FirmwareUpdater(device).LoadPageTable());
        }

        /// <summary>
        /// Four 0xFF bytes decode to replacement characters in UTF-8. The erased value matches only
        /// at address 0, while table strings match only at their own addresses.
        /// </summary>
        public static TheoryData<int, string, bool> ConfigEntries => new TheoryData<int, string, bool>
        {
            { FirmwareUpdater.DataBlockA, StringTable.GetString98(), true },
            { FirmwareUpdater.DataBlockA, StringTable.GetString97(), false },
            // Four 0xFF bytes stand for erased flash, accepted only at address 0.
            { 0, System.Text.Encoding.UTF8.GetString(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }), true },
            { FirmwareUpdater.KindOne, System.Text.Encoding.UTF8.GetString(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }), false },
        };

        [Theory]
        [MemberData(nameof(ConfigEntries))]
        public void MatchesConfigEntry_AcceptsATableRowOrErasedFlashAtZero(int address, string value, bool expected)
        {
            Assert.Equal(expected, FirmwareUpdater.MatchesConfigEntry(address, value));
        }
    }
}
