/*
 * Checks AlphanumComparatorFast's behavior. Runs of digits compare by numeric value, even past an
 * int's range. A string that matches the start of a longer one sorts first. A pair that is not two
 * strings compares equal.
 */
using Xunit;

namespace ZalleRia.Tests
{
    public class AlphanumComparatorFastTests
    {
        private readonly AlphanumComparatorFast comparer = new AlphanumComparatorFast();

        [Fact]
        public void DigitRunsCompareAsNumbers()
        {
            Assert.True(comparer.Compare("Unit9", "Unit10") < 0);
            Assert.True(comparer.Compare("Unit10", "Unit9") > 0);
        }

        [Fact]
        public void DigitRunsLongerThanAnIntCompareAsNumbers()
        {
            Assert.True(comparer.Compare("Log20261213101500", "Log20261213101501") < 0);
            // SN123456789012 is the larger number, though "9" beats "1" as a first character.
            Assert.True(comparer.Compare("SN123456789012", "SN99") > 0);
        }

        [Fact]
        public void ShorterMatchingStringSortsFirst()
        {
            Assert.True(comparer.Compare("A1", "A1b") < 0);
        }

        [Fact]
        public void AnythingButStringsComparesEqual()
        {
            Assert.Equal(0, comparer.Compare(5, "Unit1"));
            Assert.Equal(0, comparer.Compare("Unit1", null));
        }
    }
}
