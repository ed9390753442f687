/*
 * Checks Form1's two pure helpers on small inputs: the byte pattern search find and the rounding
 * padToAlign.
 */
using Xunit;

namespace TPDPWordWrapPatcher.Tests
{
    public class RulesTests
    {
        [Fact]
        public void FindTreatsMinusOneAsWildcardAndAnswersMinusOneWhenNothingMatches()
        {
            byte[] data = { 0x55, 0x8B, 0xEC, 0xE8, 0x12, 0x34, 0x56, 0x78, 0xC3, 0x55, 0x8B, 0xEC };
            // Entries of -1 match any byte, so E8 12 34 56 78 C3 matches at offset 3.
            Assert.Equal(3, Form1.find(data, 0, new[] { 0xE8, -1, -1, -1, -1, 0xC3 }));
            Assert.Equal(9, Form1.find(data, 1, new[] { 0x55, 0x8B, 0xEC }));
            Assert.Equal(-1, Form1.find(data, 0, new[] { 0xE8, -1, 0x00 }));
            // Starting at 10 leaves only two bytes, too few for the pattern.
            Assert.Equal(-1, Form1.find(data, 10, new[] { 0x55, 0x8B, 0xEC }));
        }

        [Fact]
        public void PadToAlignRoundsUpToPowerOfTwoAndKeepsZeroAndMultiples()
        {
            // 0x1234 rounds up to the next multiple of 0x200, which is 0x1400.
            Assert.Equal(0x1400, Form1.padToAlign(0x1234, 0x200));
            Assert.Equal(0x7000, Form1.padToAlign(0x6234, 0x1000));
            Assert.Equal(0x2000, Form1.padToAlign(0x2000, 0x1000));
            Assert.Equal(0, Form1.padToAlign(0, 0x1000));
        }
    }
}
