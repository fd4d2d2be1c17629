/*
 * Checks the input rules behind the text controls: an IPv4 check applied to text that is still
 * being typed, and numeric rounding, clamping and parsing.
 */
using Brireria.UI.Common.Component.Controls;
using Xunit;

namespace Program.Tests.UICommon
{
    public class InputRuleTests
    {
        [Fact]
        public void IpInputAcceptsIpv4WhileItIsBeingTypedAndNothingElse()
        {
            foreach (var text in new[] { "", "1", "192.", "192.168..", "10.0.0.255", "0.0.0.0" })
            {
                // Empty text, a trailing dot and even empty octets (as in 192.168..) are accepted
                // as partial input.
                Assert.True(IpAddressInputRule.IsPartialIpv4(text), text);
            }
            foreach (var text in new[] { "256", "1.2.3.4.5", "1.2.3.4.", "1234", "1.a", "1 .2", "-1", "1,2" })
            {
                // Refused cases are an octet over 255, a fifth part, a dot after the fourth octet,
                // a four-digit run, letters, spaces, a sign and a comma.
                Assert.False(IpAddressInputRule.IsPartialIpv4(text), text);
            }
        }

        [Fact]
        public void NumericValuesAreRoundedThenKeptInRange()
        {
            Assert.Equal(100, NumericValueRule.Coerce(120, 0, 100, 0));
            Assert.Equal(0, NumericValueRule.Coerce(-3, 0, 100, 0));
            // Midpoints round away from zero: 2.5 becomes 3 at zero digits, and 0.125 becomes 0.13
            // at two digits.
            Assert.Equal(3, NumericValueRule.Coerce(2.5, 0, 100, 0));
            Assert.Equal(0.13, NumericValueRule.Coerce(0.125, 0, 10, 2));
            // A range whose minimum exceeds its maximum does not limit, and NaN stays NaN.
            Assert.Equal(120, NumericValueRule.Coerce(120, 100, 0, 0));
            Assert.True(double.IsNaN(NumericValueRule.Coerce(double.NaN, 0, 100, 0)));
        }

        [Fact]
        public void NumericTextThatDoesNotParseIsRejected()
        {
            Assert.True(NumericValueRule.TryParse("12.5", out var value));
            Assert.Equal(12.5, value);
            Assert.False(NumericValueRule.TryParse("abc", out _));
            Assert.False(NumericValueRule.TryParse("", out _));
        }
    }
}
