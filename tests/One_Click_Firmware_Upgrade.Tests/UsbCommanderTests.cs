using UsbFirmware;
using Xunit;

namespace One_Click_Firmware_Upgrade.Tests
{
    public class UsbCommanderTests
    {
        private readonly UsbCommander commander = new UsbCommander(null);

        [Fact]
        public void ParseResponseText_ReadsTheTextBetweenHeaderAndChecksum()
        {
            Assert.Equal("ABCD", commander.ParseResponseText(new byte[] { 7, 8, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x55 }));
            // The text ends at the first NUL.
            Assert.Equal("A", commander.ParseResponseText(new byte[] { 7, 8, (byte)'A', 0, (byte)'C', (byte)'D', 0x55 }));
            Assert.Equal("", commander.ParseResponseText(new byte[] { 2, 8, (byte)'A' }));
            // A length past 64 is capped to the 64-byte reply.
            byte[] reply = new byte[64];
            reply[0] = 200;
            reply[2] = (byte)'X';
            Assert.Equal("X", commander.ParseResponseText(reply));
        }

        [Theory]
        [InlineData(0x88, 0x10, 0x0102)]
        // For the register 0x860C the value is taken from byte 0.
        [InlineData(0x86, 0x0C, 0x05)]
        public void ParseResponseLength_ReadsTheRegisterValue(byte addressHigh, byte addressLow, int expected)
        {
            Assert.Equal(expected, commander.ParseResponseLength(new byte[] { 0x05, 0x06, addressHigh, addressLow, 0x01, 0x02, 0, 0, 0, 0, 0 }));
        }
    }
}
