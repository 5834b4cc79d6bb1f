/*
 * Checks how MessageFlags reads a raw flag word: which bits make HasErrors true, which bit marks
 * the extended format, and how ToString names the error bits that are set.
 */
using Obtanix.Can.Kvaser;
using Xunit;

namespace Obtanix.Can.Tests
{
    public class MessageFlagsTests
    {
        [Fact]
        public void ErrorFlagsMakeErrorsAndTheExtendedFlagDoesNot()
        {
            Assert.True(new MessageFlags(0x0020).HasErrors);
            // 0x2000 lies inside 0xF800, whose bits ToString names as errors, so adding it to the
            // extended bit 0x0004 is enough for HasErrors.
            Assert.True(new MessageFlags(0x0004 | 0x2000).HasErrors);
            Assert.False(new MessageFlags(0x0004).HasErrors);
            Assert.True(new MessageFlags(0x0004).IsExtendedFormat);
            Assert.False(new MessageFlags(0x0020).IsExtendedFormat);
        }

        [Fact]
        public void ToStringNamesEachErrorFlag()
        {
            // 0x0230 is the bits 0x200, 0x20 and 0x10, so three names appear; the extended bit 0x4
            // alone gives an empty list.
            Assert.Equal("flags = 0x230 [Error Frame | Bus wiring fault | HW/SW buffer overrun]", new MessageFlags(0x0230).ToString());
            Assert.Equal("flags = 0xf800 [Stuff error | Form error | Crc error | Sent dom, read rec | Sent rec, read dom]", new MessageFlags(0xF800).ToString());
            Assert.Equal("flags = 0x4 []", new MessageFlags(0x0004).ToString());
        }
    }
}
