using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Discovery;
using Xunit;

namespace Program.Tests.Device
{
    public class DiscoveryTests
    {
        /// <summary>A device answer: the packet the program sends, turned into a search-info reply.</summary>
        private static byte[] DeviceAnswer(string json)
        {
            var packet = new UdpPackageConvert().OnCreatePackage(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
            XBitConverter.ShortToBytes(packet, 10, 0x01);
            XBitConverter.ShortToBytes(packet, 22, MiscHelper.CheckSum(packet, 0, 22));
            return packet;
        }

        [Fact]
        public void TheSearchPacketCarriesTheHeaderAndBothChecksums()
        {
            var payload = new byte[] { 0xFF, 0x02, 0x10 };
            var packet = new UdpPackageConvert().OnCreatePackage(new byte[] { 0x00, 0xFF, 0x02, 0x10 }, 1, 3);

            Assert.Equal(27, packet.Length);
            Assert.Equal(payload, packet[24..]);
            Assert.True(MiscHelper.IsFlagValid(packet));
            Assert.Equal((-1, unchecked((short)0x8855), (short)0x81, 1, 3),
                (BitConverter.ToInt32(packet, 4), BitConverter.ToInt16(packet, 8), BitConverter.ToInt16(packet, 10), BitConverter.ToInt32(packet, 12), BitConverter.ToInt32(packet, 16)));
            // payload bytes summed as signed values: -1 + 2 + 16
            Assert.Equal(17, BitConverter.ToInt16(packet, 20));
            Assert.Equal(MiscHelper.CheckSum(packet, 0, 22), BitConverter.ToInt16(packet, 22));

            var empty = new UdpPackageConvert().OnCreatePackage();
            Assert.Equal((24, (short)0), (empty.Length, BitConverter.ToInt16(empty, 20)));
        }

        [Fact]
        public void OnlyAnIntactSearchInfoReplyIsParsed()
        {
            var convert = new UdpPackageConvert();
            const string json = "{\"sn\":\"SN1\",\"width\":1920}";

            Assert.Equal(json, convert.OnParsePackage(DeviceAnswer(json)));

            // the program's own request is not an answer
            Assert.Equal("", convert.OnParsePackage(convert.OnCreatePackage(Encoding.UTF8.GetBytes(json), 0, json.Length)));
            var tampered = DeviceAnswer(json);
            tampered[30] ^= 0x01;
            Assert.Equal("", convert.OnParsePackage(tampered));
            Assert.Equal("", convert.OnParsePackage(DeviceAnswer(json)[..^1]));
            var badFlag = DeviceAnswer(json);
            badFlag[0] = 0;
            Assert.Equal("", convert.OnParsePackage(badFlag));
        }

        [Fact]
        public void AnAddressIsLocalWhenItSharesTheSubnetOfAnActiveInterface()
        {
            Assert.True(SubnetValidator.IsInSubnet(IPAddress.Parse("192.168.1.77"), IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));
            Assert.False(SubnetValidator.IsInSubnet(IPAddress.Parse("192.168.2.77"), IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));
            Assert.False(SubnetValidator.IsInSubnet(IPAddress.IPv6Loopback, IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));

            var validator = new SubnetValidator();
            Assert.False(validator.IsIpInLocalSubnet("not an ip"));
            Assert.False(validator.IsIpInLocalSubnet("127.0.0.1"));
            Assert.False(validator.IsIpInLocalSubnet("::1"));

            var local = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && a.IPv4Mask != null);
            if (local != null)
            {
                Assert.True(validator.IsIpInLocalSubnet(local.Address.ToString()));
                // answered again from the cache
                Assert.True(validator.IsIpInLocalSubnet(local.Address.ToString()));
            }
        }

        [Fact]
        public async Task ValidationResultsExpireAfterTheirLifetime()
        {
            var cache = new ValidationResultCache(TimeSpan.FromMilliseconds(200));
            cache.Set("10.0.0.1", true);
            cache.Set("10.0.0.2", false);

            Assert.True(cache.TryGet("10.0.0.1", out var valid) && valid);
            Assert.True(cache.TryGet("10.0.0.2", out var invalid) && !invalid);
            Assert.True(cache.Remove("10.0.0.2"));
            Assert.False(cache.TryGet("10.0.0.2", out _));

            await Task.Delay(300);
            Assert.False(cache.TryGet("10.0.0.1", out valid));
            Assert.False(valid);
        }
    }
}
