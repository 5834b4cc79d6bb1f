/*
 * Checks CanIdentifier: its range limit for each size, how FromUInt reads the top bit as the
 * extended flag, and ToString and equality by size and value. The assembly attribute stops xUnit
 * from running test collections in parallel, for every test in this assembly.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtanix.Can.Tests
{
    public class CanIdentifierTests
    {
        [Fact]
        public void RangeChecksFollowTheSize()
        {
            // Standard identifiers have 11 bits, so 0x7FF is the largest accepted value and 0x800
            // throws.
            Assert.Equal(0x7FFu, new CanIdentifier(false, 0x7FF).Value);
            Assert.Throws<ArgumentOutOfRangeException>(delegate () { new CanIdentifier(false, 0x800); });
            // Extended identifiers have 29 bits: 0x1FFFFFFF passes, and 0x20000000 throws, here
            // through the SizeEnum constructor.
            Assert.Equal(0x1FFFFFFFu, new CanIdentifier(true, 0x1FFFFFFF).Value);
            Assert.Throws<ArgumentOutOfRangeException>(delegate () { new CanIdentifier(CanIdentifier.SizeEnum.Extended, 0x20000000); });
        }

        [Fact]
        public void TheTopBitMarksAnExtendedIdentifier()
        {
            // Bit 31 is set in 0x80000123, so the identifier is extended with value 0x123, and
            // AsUint puts the flag back.
            CanIdentifier extended = CanIdentifier.FromUInt(0x80000123);
            Assert.True(extended.IsExtended);
            Assert.Equal(0x123u, extended.Value);
            Assert.Equal(0x80000123u, extended.AsUint);
            CanIdentifier standard = CanIdentifier.FromUInt(0x123);
            Assert.False(standard.IsExtended);
            Assert.Equal(0x123u, standard.AsUint);
        }

        [Fact]
        public void ToStringAndEqualityFollowSizeAndValue()
        {
            // Standard identifiers print as three hex digits and extended ones as eight, both
            // zero-padded.
            Assert.Equal("07F", new CanIdentifier(false, 0x7F).ToString());
            Assert.Equal("0000007F", new CanIdentifier(true, 0x7F).ToString());
            Assert.Equal(new CanIdentifier(false, 0x7F), new CanIdentifier(CanIdentifier.SizeEnum.Standard, 0x7F));
            Assert.Equal(new CanIdentifier(false, 0x7F).GetHashCode(), new CanIdentifier(false, 0x7F).GetHashCode());
            // The same value with a different size gives a different identifier.
            Assert.NotEqual(new CanIdentifier(false, 0x7F), new CanIdentifier(true, 0x7F));
            Assert.False(new CanIdentifier(false, 0x7F).Equals(null));
        }
    }
}
