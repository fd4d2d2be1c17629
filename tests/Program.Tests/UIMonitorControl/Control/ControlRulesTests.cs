/*
 * Checks the network page's validation rules with no device involved. ValidHelper.IsValidIPParam
 * is tested on IPv4 strings and NetworkDetectInfo.IsValidURL on detection addresses. The tests
 * also show how a row's ValidError follows its Type and Address, and how DeepClone and
 * EqualsByAddressAndEnable give a baseline that edits are compared against.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Control.NetWork.model;
using Xunit;

namespace Program.Tests.UIMonitorControl.Control
{
    /// <summary>Rules the network page rests on: IPv4 parameters and network detection rows.</summary>
    public class ControlRulesTests
    {
        /// <summary>
        /// Surrounding spaces are accepted, so the input is taken as trimmed. An octet over 255,
        /// too few or too many parts, an empty part, letters, a four-digit part, and empty or null
        /// input all fail.
        /// </summary>
        [Theory]
        [InlineData("192.168.1.1", true)]
        [InlineData(" 10.0.0.255 ", true)]
        [InlineData("0.0.0.0", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("1.2.3", false)]
        [InlineData("1.2.3.4.5", false)]
        [InlineData("1..3.4", false)]
        [InlineData("a.b.c.d", false)]
        [InlineData("1234.1.1.1", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void AnIpParameterIsFourDottedNumbersUpTo255(string ip, bool valid)
        {
            Assert.Equal(valid, ValidHelper.IsValidIPParam(ip));
        }

        /// <summary>
        /// A host with a dot, an http(s) URL with a path and a dotted IPv4 address pass. A
        /// single-label name, another scheme and text with spaces fail.
        /// </summary>
        [Theory]
        [InlineData("www.example.com", true)]
        [InlineData("https://example.com/health", true)]
        [InlineData("8.8.8.8", true)]
        [InlineData("localhost", false)]
        [InlineData("ftp://example.com", false)]
        [InlineData("not a url", false)]
        public void ADetectionAddressIsAWebAddressOrIpv4(string address, bool valid)
        {
            Assert.Equal(valid, new NetworkDetectInfo().IsValidURL(address));
        }

        [Fact]
        public void OnlyUserRowsAreValidatedAsTheirAddressChanges()
        {
            var user = new NetworkDetectInfo { Type = 0, Address = "not a url" };
            // The type 2 row is given a label rather than a web address, and its ValidError stays
            // false anyway.
            var cloud = new NetworkDetectInfo { Type = 2 };
            cloud.Address = "Cloud platform";

            Assert.True(user.ValidError);
            user.Address = "www.example.com";
            Assert.False(user.ValidError);
            // an emptied row is not an error (apply stays off for the empty address itself)
            user.Address = "";
            Assert.False(user.ValidError);
            Assert.False(cloud.ValidError);
        }

        [Fact]
        public void TheBaselineCopyDoesNotFollowLaterEditsAndComparesAddressAndEnableOnly()
        {
            // UUID is set so the clone's identity can be compared. IsURLEdit is changed to show it
            // does not count in the comparison, while Enable does.
            var row = new NetworkDetectInfo { Type = 0, Address = "www.example.com", Enable = true, UUID = Guid.NewGuid() };
            var baseline = row.DeepClone();

            Assert.True(row.EqualsByAddressAndEnable(baseline));
            row.IsURLEdit = true;
            Assert.True(row.EqualsByAddressAndEnable(baseline));
            row.Enable = false;
            Assert.False(row.EqualsByAddressAndEnable(baseline));
            // The clone still has Enable true after the row's edit, so DeepClone gives a copy that
            // does not follow the row.
            Assert.True(baseline.Enable);
            Assert.Equal(row.UUID, baseline.UUID);
        }
    }
}
