/*
 * Checks that GetDisplayName gives a member's display text, or the member's own name when it has
 * none.
 */
using Xunit;

namespace ZalleRia.Tests
{
    public class EnumExtensionsTests
    {
        [Fact]
        public void GetDisplayNameGivesTheDisplayText()
        {
            Assert.Equal("Unable to open the USB HID Stream.", ComErrCodes.HID_STREAMOPEN_FAILED.GetDisplayName());
        }

        [Fact]
        public void MemberWithoutDisplayGivesItsName()
        {
            Assert.Equal("PACKET_CONFIG", MSGCodes.PACKET_CONFIG.GetDisplayName());
        }
    }
}
