/*
 * Checks the helper classes directly with fixed inputs: unit choice in byte formatting, short and
 * long duration text, invariant parsing with fallbacks, and the default for an absent switch.
 */
using Humanlights.Extensions;
using Xunit;

namespace StreamableDownloader.Tests
{
    /// <summary>
    /// The rules that Program's detail line and switches rest on.
    /// </summary>
    public class ExtensionsTests
    {
        /// <summary>
        /// 1023 stays in bytes, 1024 is exactly 1 Kb, and 1572864 is 1.5 × 1024², so 1.5 Mb.
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023.0 B")]
        [InlineData(1024L, "1.0 Kb")]
        [InlineData(1572864L, "1.5 Mb")]
        [InlineData(1073741824L, "1.0 Gb")]
        public void ByteFormatPicksTheLargestUnitReached(long bytes, string expected)
        {
            Assert.Equal(expected, ByteEx.Format(bytes, ByteEx.ByteTypes.Auto, true, "0.0", "{0} {1}"));
        }

        [Fact]
        public void TimeFormatWritesShortAndLongNames()
        {
            Assert.Equal("1h 2m 5s", TimeEx.Format(3725.4m, true, false));
            // 3665.4 s is 1 h 1 min 5.4 s. With milliseconds on, the 400 ms part is written too,
            // and counts of 1 take the singular names.
            Assert.Equal("1 hour 1 minute 5 seconds 400 milliseconds", TimeEx.Format(3665.4m, false, true));
            Assert.Equal("0s", TimeEx.Format(0m, true, false));
        }

        [Fact]
        public void NumbersParseInvariantlyOrFallBack()
        {
            Assert.Equal(12.5m, StringEx.ToDecimal("12.5", decimal.Zero));
            Assert.Equal(decimal.Zero, StringEx.ToDecimal("", decimal.Zero));
            Assert.Equal(7L, StringEx.ToLong("x7", 7L));
        }

        [Fact]
        public void MissingSwitchGivesTheDefault()
        {
            Assert.Equal("Output", CommandLineEx.GetArgumentResult("-output", "Output"));
        }
    }
}
