/*
 * Checks device discovery: how UdpPackageConvert frames search packets, how it parses a reply from
 * a DeviceStandin over loopback UDP, and the subnet test that decides whether an address is local.
 * DeviceAnswer sends one search packet and returns the first datagram that comes back. The parse
 * test then reuses that reply and corrupts it one way at a time, to show that each kind of damage
 * gets the reply rejected.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.Device
{
    public class DiscoveryTests
    {
        /// <summary>The device's answer to the program's search packet.</summary>
        private static byte[] DeviceAnswer(DeviceStandin device)
        {
            // Binds to an ephemeral loopback port so the reply returns to this socket. The 5000 ms
            // receive timeout makes Receive throw, rather than block forever, if the device never
            // answers.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 5000;
            var search = new UdpPackageConvert().OnCreatePackage();
            udp.Send(search, search.Length, new IPEndPoint(IPAddress.Loopback, device.DiscoveryPort));
            var from = new IPEndPoint(IPAddress.Any, 0);
            return udp.Receive(ref from);
        }

        [Fact]
        public void TheSearchPacketCarriesTheHeaderAndBothChecksums()
        {
            var payload = new byte[] { 0xFF, 0x02, 0x10 };
            // The source array starts with an extra 0x00, and the arguments 1 and 3 select its
            // last three bytes. The payload is therefore FF 02 10, and the packet is the 24-byte
            // header plus 3 bytes, 27 in all.
            var packet = new UdpPackageConvert().OnCreatePackage(new byte[] { 0x00, 0xFF, 0x02, 0x10 }, 1, 3);

            Assert.Equal(27, packet.Length);
            Assert.Equal(payload, packet[24..]);
            Assert.True(MiscHelper.IsFlagValid(packet));
            // The arguments 1 and 3 are written back into the header as 32-bit integers at offsets
            // 12 and 16.
            Assert.Equal((-1, unchecked((short)0x8855), (short)0x81, 1, 3),
                (BitConverter.ToInt32(packet, 4), BitConverter.ToInt16(packet, 8), BitConverter.ToInt16(packet, 10), BitConverter.ToInt32(packet, 12), BitConverter.ToInt32(packet, 16)));
            // payload bytes summed as signed values: -1 + 2 + 16
            Assert.Equal(17, BitConverter.ToInt16(packet, 20));
            // The header checksum at offset 22 covers bytes 0 to 21, so it also covers the payload
            // checksum at offset 20.
            Assert.Equal(MiscHelper.CheckSum(packet, 0, 22), BitConverter.ToInt16(packet, 22));

            // With no payload, the packet is just the 24-byte header and the payload checksum is
            // 0.
            var empty = new UdpPackageConvert().OnCreatePackage();
            Assert.Equal((24, (short)0), (empty.Length, BitConverter.ToInt16(empty, 20)));
        }

        [Fact]
        public void OnlyAnIntactSearchInfoReplyIsParsed()
        {
            var convert = new UdpPackageConvert();
            using var device = new DeviceStandin("SN1");
            var answer = DeviceAnswer(device);

            // The reply's payload is JSON that maps onto SearchResultDeviceModel and carries the
            // serial number and the device's HTTP port.
            var found = JsonConvert.DeserializeObject<SearchResultDeviceModel>(convert.OnParsePackage(answer));
            Assert.Equal(("SN1", device.HttpPort), (found.sn, found.terminalEntrancePortHttps));

            // the program's own request is not an answer
            const string json = "{\"sn\":\"SN1\",\"width\":1920}";
            Assert.Equal("", convert.OnParsePackage(convert.OnCreatePackage(Encoding.UTF8.GetBytes(json), 0, json.Length)));
            var tampered = answer.ToArray();
            // Offset 30 lies inside the payload, so flipping one bit there breaks the payload
            // checksum and parsing yields an empty string.
            tampered[30] ^= 0x01;
            Assert.Equal("", convert.OnParsePackage(tampered));
            // A reply cut short by one byte is rejected as well.
            Assert.Equal("", convert.OnParsePackage(answer[..^1]));
            var badFlag = answer.ToArray();
            // Zeroing the first byte makes the packet fail the flag check, so it is rejected too.
            badFlag[0] = 0;
            Assert.Equal("", convert.OnParsePackage(badFlag));
        }

        [Fact]
        public void AnAddressIsLocalWhenItSharesTheSubnetOfAnActiveInterface()
        {
            Assert.True(SubnetValidator.IsInSubnet(IPAddress.Parse("192.168.1.77"), IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));
            Assert.False(SubnetValidator.IsInSubnet(IPAddress.Parse("192.168.2.77"), IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));
            // An IPv6 address is not in an IPv4 subnet.
            Assert.False(SubnetValidator.IsInSubnet(IPAddress.IPv6Loopback, IPAddress.Parse("192.168.1.3"), IPAddress.Parse("255.255.255.0")));

            var validator = new SubnetValidator();
            // Text that does not parse, and both loopback addresses, are reported as not local.
            Assert.False(validator.IsIpInLocalSubnet("not an ip"));
            Assert.False(validator.IsIpInLocalSubnet("127.0.0.1"));
            Assert.False(validator.IsIpInLocalSubnet("::1"));

            // Looks for a non-loopback IPv4 address with a mask on an interface that is up. On a
            // host without one, the remaining checks are skipped so the test still passes.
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
    }
}
