/*
 * Checks JtProgramIdRule.TryParse: whole numbers from 1 pass, with surrounding spaces ignored,
 * while zero, negatives, fractions, letters, empty text, null and too-large numbers are all
 * refused.
 */
using Brireria.UI.Program.ViewModel.LeftProgramList;
using Xunit;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>The program number a JT program is sent to the device with: a whole number from 1.</summary>
    public class JtProgramIdRuleTests
    {
        [Theory]
        [InlineData("1", 1)]
        [InlineData(" 12 ", 12)]
        public void AWholeNumberFromOneIsAProgramNumber(string text, int expected)
        {
            Assert.True(JtProgramIdRule.TryParse(text, out var id));
            Assert.Equal(expected, id);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("-3")]
        [InlineData("2.5")]
        [InlineData("abc")]
        [InlineData("")]
        [InlineData(null)]
        [InlineData("99999999999")]
        public void ZeroNegativesFractionsTextAndOverflowAreRefused(string text)
        {
            // The eleven-digit text is past the number's range, so it must be refused rather than
            // overflow.
            Assert.False(JtProgramIdRule.TryParse(text, out _));
        }
    }
}
