/*
 * Checks ABConvert on fixed av/BV pairs in both directions. The assembly attribute below turns off
 * parallel tests for the whole assembly, because the tests there share static PublicConfig values
 * and WebRequest.DefaultWebProxy.
 */
using Dal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dal.Tests
{
    public class ABConvertTests
    {
        [Theory]
        [InlineData(170001UL, "BV17x411w7KC")]
        [InlineData(455017605UL, "BV1Q541167Qg")]
        [InlineData(882584971UL, "BV1mK4y1C7Bz")]
        [InlineData(2UL, "BV1xx411c7mD")]
        public void ConvertsKnownPairsBothWays(ulong av, string bv)
        {
            // The av number goes in as its decimal string, but comes back with an "av" prefix.
            Assert.Equal(bv, ABConvert.ToBVString(av.ToString()));
            Assert.Equal("av" + av, ABConvert.ToAVString(bv));
        }
    }
}
