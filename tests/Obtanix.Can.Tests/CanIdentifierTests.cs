using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obtanix.Can.Tests
{
    public class CanIdentifierTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal("123", new CanIdentifier(false, 0x123).ToString());
        }
    }
}
