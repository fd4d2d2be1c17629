/*
 * Drives the JT traffic repository against a DeviceStandin over HTTP and checks the exact frames
 * it posts and how it reads the replies. Each frame travels as JTData JSON on the TCP or UDP
 * gateway path. Answer overrides the device's reply for a path, and Sent recovers every frame
 * posted to that path in order. Results come back through callbacks awaited with Call. The
 * encryption test also checks the per-device setting kept by JtTrafficEncryptionManager and the
 * device extension table, which is why the class runs in the LocalDbCollection with its own
 * DeviceDb.
 */
using System.Text;
using brireria.Core.Device;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.JTTraffic.Crypto;
using Brireria.Core.Device.Control.JTTraffic.Extension;
using Brireria.Core.Device.Model.JTTraffic;
using Device.Standin;
using Newtonsoft.Json;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.Device
{
    [Collection(LocalDbCollection.Name)]
    public class JtCommandTests : IDisposable
    {
        private const string Tcp = "/terminal/core/v1/traffic/tcp";
        private const string Udp = "/terminal/core/v1/traffic/udp";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh database and
        /// device, which Dispose releases.
        /// </summary>
        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new();

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        /// <summary>A JT device: its capabilities carry the traffic block.</summary>
        private IJTRepository Jt(string sn)
        {
            var device = _device.Model(sn);
            device.SFConfig = new SupportedFunctionConfig { ConfigInfo = new() { Traffic = new() } };
            return new DeviceControlRepositories(device).JTRepository;
        }

        /// <summary>The device answers each frame on the path with the frame the reply function gives (null: HTTP 500).</summary>
        private void Answer(string path, Func<byte[], byte[]> reply) =>
            _device.Map("POST", path, r =>
            {
                // The request body is JTData JSON with the frame bytes in TrafficData. A non-null
                // reply is wrapped the same way and returned with status 200.
                var answer = reply(JsonConvert.DeserializeObject<JTData>(r.Body)!.TrafficData);
                return answer == null ? DeviceResponse.Json(500, new { }) : DeviceResponse.Raw(200, JsonConvert.SerializeObject(new JTData { TrafficData = answer }));
            });

        /// <summary>
        /// Decodes every request recorded on the path in the order sent, so frames from earlier
        /// calls in the same test stay in the result.
        /// </summary>
        private byte[][] Sent(string path) => _device.RequestsTo(path).Select(r => JsonConvert.DeserializeObject<JTData>(r.Body)!.TrafficData).ToArray();

        private static byte[] Bytes(params byte[] bytes) => bytes;

        [Fact]
        public async Task ProgramContentIsSentAsPlaylistNameThenContentThenId()
        {
            // Playlist 7 is written as the three-digit name play007.lst in the first frame.
            var result = await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => Jt("SN-JT1").SetProgramContent(7, "[content]", cb));

            Assert.True(result.IsSuccess && result.Data);
            var frames = Sent(Tcp);
            Assert.Equal(Bytes(0x11, 0xFF, 0xFF).Concat(Encoding.UTF8.GetBytes("play007.lst")), frames[0]);
            Assert.Equal(Bytes(0xF8, 0x01, 0x00).Concat(Encoding.UTF8.GetBytes("[content]")), frames[1]);
            // The last frame carries the playlist number itself, 7, as a single byte after 0x1B.
            Assert.Equal(Bytes(0x1B, 0x07), frames[2]);

            // a step the device refuses ends the chain with false
            Answer(Tcp, frame => frame[0] == 0x11 ? Bytes(0x12, 0x00) : null);
            var refused = await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => Jt("SN-JT1").SetProgramContent(300, "x", cb));
            Assert.False(refused.Data);
            // The second call adds only one frame, its first, to the three already sent, so the
            // chain stops at the refused step.
            Assert.Equal(4, Sent(Tcp).Length);
        }

        [Fact]
        public async Task RepliesAreParsedAndFailuresReportMinus1002()
        {
            var jt = Jt("SN-JT2");
            // b.bin is added before a.bin, yet the names come back as a.bin then b.bin.
            _device.Files[JtTraffic.PartialUpdateFolder + "b.bin"] = Bytes(1);
            _device.Files[JtTraffic.PartialUpdateFolder + "a.bin"] = Bytes(2);
            // The bytes 01 00 01 read back below as anti-aliasing on, adaptation off and streaming
            // playback on, in that order.
            _device.Jt.Settings[0xE6] = Bytes(0x01, 0x00, 0x01);
            _device.Jt.Settings[0xEF] = Bytes(0x03);

            var files = await Call<brireria.Core.Device.Model.Protocol.ResultData<JtFileInfo>>(cb => jt.GetFileNameList(JtFileType.PartialUpdate, cb));
            Assert.Equal(new[] { "a.bin", "b.bin" }, files.Data.FileNames);

            var textBox = (await Call<brireria.Core.Device.Model.Protocol.ResultData<TextBoxInfo>>(jt.GetTextBoxInfo)).Data;
            Assert.Equal((true, false, true), (textBox.IsTextAntiAliasing, textBox.IsTextAdaptation, textBox.IsStreamingPlayback));

            var virtualConnection = await Call<brireria.Core.Device.Model.Protocol.ResultData<VirtualConnection>>(cb => jt.SetVirtualConnection(
                new VirtualConnection { IsVirtualConnection = true, TimeThreshold = 300, PlayProgramNumber = 5 }, cb));
            Assert.True(virtualConnection.IsSuccess);
            // True becomes 0x01. The threshold 300 is 0x012C, written low byte first as 0x2C 0x01.
            // Program number 5 is 0x05.
            Assert.Equal(Bytes(0xF3, 0x01, 0x2C, 0x01, 0x05), Sent(Tcp).Single(f => f[0] == 0xF3));

            // device value 3 is reported one lower
            Assert.Equal(2, (await Call<brireria.Core.Device.Model.Protocol.ResultData<Encryption>>(jt.GetEncryption)).Data.Encry);

            var sdk = await Call<brireria.Core.Device.Model.Protocol.ResultData<PublicSdk>>(cb => jt.SetPublicSDK(new PublicSdk { IsClient = 1, IP = "192.168.1.2", Port = 8080 }, cb));
            Assert.True(sdk.IsSuccess);
            // This command goes to the UDP path exactly once. After 0x00 0x01 come the four
            // address octets, then port 8080 (0x1F90) low byte first.
            Assert.Equal(Bytes(0x00, 0x01, 192, 168, 1, 2, 0x90, 0x1F), Sent(Udp).Single());

            // the gateway refuses the switching-protocol frame
            Answer(Udp, frame => null);
            var protocol = await Call<brireria.Core.Device.Model.Protocol.ResultData<SwitchingProtocol>>(cb => jt.SetSwitchingProtocol(new SwitchingProtocol { Protocol = 2 }, cb));
            // The HTTP 500 from the gateway becomes code -1002 with null data, yet the frame with
            // protocol 2 was still posted.
            Assert.Equal((-1002, (SwitchingProtocol)null), (protocol.Code, protocol.Data));
            Assert.Equal(Bytes(0x04, 0x02), Sent(Udp).Last());
        }

        [Fact]
        public async Task ReplyOfOnlyTheEchoByteStillReachesTheCallerAsAFailure()
        {
            var jt = Jt("SN-JT5");
            // Each reply is just the request's first byte plus one, with nothing after it, and
            // each command below reads that as a failure.
            Answer(Tcp, frame => Bytes((byte)(frame[0] + 1)));
            Answer(Udp, frame => Bytes((byte)(frame[0] + 1)));

            Assert.False((await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => jt.RemovePartialUpdate(1, cb))).Data);
            Assert.False((await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => jt.RemovePlaylist(1, cb))).Data);
            Assert.Equal(-1002, (await Call<brireria.Core.Device.Model.Protocol.ResultData<SwitchingProtocol>>(jt.GetSwitchingProtocol)).Code);
            var refused = await Call<brireria.Core.Device.Model.Protocol.ResultData<Encryption>>(cb => jt.SetEncryption(new Encryption { Encry = 0 }, cb));
            // A refused SetEncryption still hands back an Encryption object, with level 0,
            // alongside code -1002.
            Assert.Equal((-1002, 0), (refused.Code, refused.Data.Encry));
        }

        [Fact]
        public async Task LogSocketCommandsGoStraightToTheDevicesUdpPort()
        {
            var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            server.Start();
            // DeviceUdpPort is static, so its old value is saved here and restored in finally so
            // that other tests are not affected. Pointing it at the device's discovery port sends
            // the log commands straight to the device's UDP socket.
            var before = JtUdpProtocolUtils.DeviceUdpPort;
            JtUdpProtocolUtils.DeviceUdpPort = _device.DiscoveryPort;
            try
            {
                var jt = Jt("SN-JT4");
                // The listener's ephemeral port is what the start command tells the device to
                // connect back to.
                var port = ((System.Net.IPEndPoint)server.LocalEndpoint).Port;
                Assert.True((await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => jt.SendStartLogSocketCommand("127.0.0.1", port, cb))).IsSuccess);
                using var client = await server.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
                using var reader = new StreamReader(client.GetStream());
                // After the start command, the device connects to this listener and sends its
                // first log line.
                Assert.Equal(_device.RealTimeLogLines[0], await reader.ReadLineAsync());

                Assert.True((await Call<brireria.Core.Device.Model.Protocol.ResultData<bool>>(cb => jt.SendStopLogSocketCommand(cb))).IsSuccess);
                Assert.Equal(_device.RealTimeLogLines[1], await reader.ReadLineAsync());
                // The stop closes the device's connection.
                Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
                // Neither command went through the HTTP UDP gateway path.
                Assert.Empty(_device.RequestsTo(Udp));
            }
            finally
            {
                JtUdpProtocolUtils.DeviceUdpPort = before;
                server.Stop();
            }
        }

        [Fact]
        public async Task AnAcceptedEncryptionChangeIsKeptPerDevice()
        {
            var jt = Jt("SN-JT3");

            var set = await Call<brireria.Core.Device.Model.Protocol.ResultData<Encryption>>(cb => jt.SetEncryption(
                new Encryption { Encry = 1, Password = "p", PasswordKey = "abc", OldPasswordKey = "123456789" }, cb));

            Assert.True(set.IsSuccess);
            // Level 1 follows 0x70. The new key abc is padded with zeros to eight bytes, and the
            // old key 123456789 is cut to its first eight characters.
            Assert.Equal(Bytes(0x70, 0x01, 0x00, (byte)'p', 0x91, 0x21, (byte)'a', (byte)'b', (byte)'c', 0, 0, 0, 0, 0, 0x91, 0x21)
                .Concat(Encoding.UTF8.GetBytes("12345678")), Sent(Tcp).Single());
            // An accepted change is kept in memory for this serial number and stored as a database
            // row whose key is the serial number followed by _0.
            var config = JtTrafficEncryptionManager.Instance.GetConfig("SN-JT3");
            Assert.Equal((JtTrafficCipherType.Encrypted, "abc"), (config.EncryptionType, config.SecretKey));
            var row = DeviceExtensionDBAccess.Instance.SelectBySnAndKey("SN-JT3", DeviceExtensionKey.ProtocolEncryption);
            Assert.Equal("SN-JT3_0", row.SnKey);

            // replies of an encrypted device still arrive, unchanged
            _device.Jt.Settings[0xE6] = Bytes(0x01, 0x01, 0x01);
            Assert.True((await Call<brireria.Core.Device.Model.Protocol.ResultData<TextBoxInfo>>(jt.GetTextBoxInfo)).Data.IsTextAdaptation);

            // a refused change keeps the stored setting; level 0 removes it
            Answer(Tcp, frame => Bytes(0x71, 0x00));
            var refused = await Call<brireria.Core.Device.Model.Protocol.ResultData<Encryption>>(cb => jt.SetEncryption(new Encryption { Encry = 0 }, cb));
            // The reply 0x71 0x00 is a refusal and maps to -1002; the reply 0x71 0x01 below is an
            // acceptance.
            Assert.Equal(-1002, refused.Code);
            Assert.True(JtTrafficEncryptionManager.Instance.GetConfig("SN-JT3").IsEnabled);
            Answer(Tcp, frame => Bytes(0x71, 0x01));
            await Call<brireria.Core.Device.Model.Protocol.ResultData<Encryption>>(cb => jt.SetEncryption(new Encryption { Encry = 0 }, cb));
            // Only the accepted change to level 0 disables the setting and deletes the database
            // row.
            Assert.False(JtTrafficEncryptionManager.Instance.GetConfig("SN-JT3").IsEnabled);
            Assert.Null(DeviceExtensionDBAccess.Instance.SelectBySnAndKey("SN-JT3", DeviceExtensionKey.ProtocolEncryption));
        }
    }
}
