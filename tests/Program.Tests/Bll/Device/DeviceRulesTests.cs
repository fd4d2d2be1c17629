/*
 * Beyond the reflected helpers, the frame builder and parser are checked for a round trip under a
 * key derived from the serial number. The upgrade merger is checked for its order, pruning and
 * sync rules. None of these tests needs a device or a network.
 */
using System.Net;
using System.Reflection;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Device;
using Xunit;

namespace Program.Tests.Bll.Device
{
    /// <summary>
    /// Rules under the device jobs: the subnet and CRC helpers of the ARP search (private statics of
    /// MacDeviceService, reached by reflection), and how upgrade target lists are merged.
    /// </summary>
    public class DeviceRulesTests
    {
        /// <summary>
        /// The lookup matches each argument's runtime type exactly against the parameter type. A
        /// null argument would throw in GetType, and Single throws unless exactly one method
        /// matches.
        /// </summary>
        private static T Call<T>(string name, params object[] args)
        {
            var method = typeof(MacDeviceService).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length
                             && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType())));
            // The target is null because the methods are static. The result is cast to T, so T
            // must match the method's return type.
            return (T)method.Invoke(null, args);
        }

        private static IPAddress Ip(string text) => IPAddress.Parse(text);

        [Fact]
        public void HostRangesExcludeTheNetworkAndBroadcastAddresses()
        {
            var hosts = Call<List<IPAddress>>("CalculateAllAvailableIPsInSubnet", Ip("10.51.10.72"), Ip("255.255.255.0"));
            Assert.Equal((254, "10.51.10.1", "10.51.10.254"), (hosts.Count, hosts[0].ToString(), hosts[^1].ToString()));
            Assert.Equal(new[] { "192.168.5.129", "192.168.5.130" },
                Call<List<IPAddress>>("CalculateAllAvailableIPsInSubnet", Ip("192.168.5.130"), Ip("255.255.255.252")).Select(x => x.ToString()));
            // a /0 mask or an IPv6 address gives nothing
            Assert.Empty(Call<List<IPAddress>>("CalculateAllAvailableIPsInSubnet", Ip("10.0.0.1"), Ip("0.0.0.0")));
            Assert.Empty(Call<List<IPAddress>>("CalculateAllAvailableIPsInSubnet", Ip("::1"), Ip("255.255.255.0")));

            bool InRange(string target) => Call<bool>("IsIpInSubnetAvailableHostRange", Ip(target), Ip("172.16.4.10"), Ip("255.255.252.0"));
            Assert.True(InRange("172.16.7.254"));
            Assert.True(InRange("172.16.4.10"));
            Assert.False(InRange("172.16.4.0"));
            Assert.False(InRange("172.16.7.255"));
            Assert.False(InRange("172.16.8.1"));
        }

        [Fact]
        public void TheArpPayloadEndsWithTheCrc32OfEverythingBeforeIt()
        {
            // the standard check value of CRC-32
            Assert.Equal(0xCBF43926u, Call<uint>("CalculateCrc32", "123456789"u8.ToArray()));
            // An empty buffer's CRC is 0.
            Assert.Equal(0u, Call<uint>("CalculateCrc32", Array.Empty<byte>()));

            // A 28-byte ARP part, then the search frame, then 4 CRC bytes covering everything
            // before them, read back here with BitConverter.
            var arp = Enumerable.Repeat((byte)0xAA, 28).ToArray();
            var frame = NovaProtocolBuilder.BuildDeviceSearchRequest(Ip("10.0.0.2"), Ip("10.0.0.255"));
            var payload = Call<byte[]>("BuildArpExtendedPayloadWithCrc", arp, frame);
            Assert.Equal(28 + frame.Length + 4, payload.Length);
            Assert.Equal(Call<uint>("CalculateCrc32", payload[..^4]), BitConverter.ToUInt32(payload, payload.Length - 4));
            Assert.Equal(frame, payload[28..^4]);

            // the same SN and MAC always take the same allocation stripe
            var stripe = Call<int>("ComputeAllocationStripeIndex", "SN1", "AA-BB");
            // The stripe index stays within 0 to 15.
            Assert.InRange(stripe, 0, 15);
            Assert.Equal(stripe, Call<int>("ComputeAllocationStripeIndex", "SN1", "AA-BB"));
        }

        [Fact]
        public void DeviceFramesRoundTripAndOnlyTheOwnersKeyOpensThem()
        {
            // The frame key is generated from the serial, and a blank serial gives no key, as
            // checked below.
            var key = NovaKeyGenerator.GenerateKeyFromSn("SN-ARP");
            var info = new DeviceNetworksInfo { Networks = new List<ArpNetwork> { new() { Ip = "10.0.0.9", Dhcp = 0 } }, Password = "pw" };
            var frame = NovaProtocolBuilder.BuildSetNetworkInfoRequest(Ip("10.0.0.2"), Ip("10.0.0.9"), info, key);

            // the command code is readable without the key; the payload is not
            Assert.Equal(NovaCommandCode.SetNetworkInfo, NovaFrameBody.Parse(frame[NovaFrameHead.Size..]).TlvData.CommandCode);
            // With decryption off the user data stays null. With the right key it opens. With
            // another serial's key the whole parse returns null.
            Assert.Null(NovaFrame.Parse(frame, false, null).Body.TlvData.GetUserData<DeviceNetworksInfo>());
            var opened = NovaFrame.Parse(frame, true, key).Body.TlvData.GetUserData<DeviceNetworksInfo>();
            Assert.Equal(("10.0.0.9", "pw"), (opened.Networks.Single().Ip, opened.Password));
            Assert.Null(NovaFrame.Parse(frame, true, NovaKeyGenerator.GenerateKeyFromSn("OTHER")));
            Assert.Null(NovaKeyGenerator.GenerateKeyFromSn(" "));

            // a short or foreign buffer is no frame
            Assert.Null(NovaFrameHead.Parse(frame[..10]));
            Assert.Null(NovaFrame.Parse(frame[..^1], false, null));
            // An all-zero 30-byte buffer is rejected as well.
            Assert.Null(NovaFrameHead.Parse(new byte[30]));
        }

        /// <summary>
        /// Builds an upgrade row over a bare DeviceModel that has only the serial and the given
        /// state.
        /// </summary>
        private static UpgradeDeviceModel Target(string sn, UpgradeState state) =>
            new(new DeviceModel { Sn = sn }, null) { UpgradeState = state };

        [Fact]
        public void StartedTargetsSurviveARematchAndOnlyNotStartedOnesAreDropped()
        {
            var existing = new List<UpgradeDeviceModel>
            {
                Target("A", UpgradeState.NotStart),
                Target("B", UpgradeState.Transferring),
                Target("C", UpgradeState.UpgradeFailed),
            };
            var fresh = new List<UpgradeDeviceModel> { Target("A", UpgradeState.NotStart), Target("B", UpgradeState.NotStart), Target("D", UpgradeState.NotStart) };

            // Started existing rows come first, with B kept as the very same object and C kept
            // although fresh lacks it. The remaining fresh rows, A and D, follow.
            var merged = UpgradeDeviceMatchMerger.Merge(existing, fresh);
            Assert.Equal(new[] { "B", "C", "A", "D" }, merged.Select(x => x.DeviceModel.Sn));
            Assert.Same(existing[1], merged[0]);

            // Two rows are removed, A and D. On the Collection only E is dropped, so Waiting does
            // not count as not started.
            Assert.Equal(2, UpgradeDeviceMatchMerger.RemoveNotStarted(merged));
            Assert.Equal(new[] { "B", "C" }, merged.Select(x => x.DeviceModel.Sn));
            var readOnly = new System.Collections.ObjectModel.Collection<UpgradeDeviceModel> { Target("E", UpgradeState.NotStart), Target("F", UpgradeState.Waiting) };
            Assert.Equal(1, UpgradeDeviceMatchMerger.RemoveNotStarted(readOnly));

            // rows are pointed at the current device instances by SN; unknown SNs keep theirs
            var current = new DeviceModel { Sn = "B", Status = DeviceStatus.Online };
            // Only B matches a row, so the count is 1, and Z is ignored. Status is then read
            // through the new model. Two models with one serial make SyncDeviceModels throw
            // ArgumentException.
            Assert.Equal(1, UpgradeDeviceMatchMerger.SyncDeviceModels(merged, new[] { current, new DeviceModel { Sn = "Z" } }));
            Assert.Same(current, merged[0].DeviceModel);
            Assert.Equal(DeviceStatus.Online, merged[0].Status);
            Assert.Throws<ArgumentException>(() => UpgradeDeviceMatchMerger.SyncDeviceModels(merged, new[] { current, new DeviceModel { Sn = "B" } }));
        }
    }
}
