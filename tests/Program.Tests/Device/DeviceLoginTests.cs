/*
 * Drives the login and password-change calls of AuthRepository against DeviceStandin, which
 * records requests and answers with stored or mapped responses. DeviceDb supplies a temp database
 * and fresh device singletons. A connect posts the login, then reads the version and checks its
 * region list, then reads the capability config. The first step that fails decides the result
 * type, and a success stores the token on the device kept in DeviceManager. A network failure is
 * retried when asked, except for a device listed as offline; the retry test counts attempts
 * through a socket that drops every connection.
 */
using System.Net;
using System.Net.Sockets;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Device;
using Config;
using Device.Standin;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Device
{
    [Collection(LocalDbCollection.Name)]
    public class DeviceLoginTests : IDisposable
    {
        private const string Login = "/terminal/core/v1/login";
        private const string Version = DeviceStandin.VersionPath;
        private const string SfConfig = DeviceStandin.FunctionConfigPath;

        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new();

        public void Dispose()
        {
            // The device is stopped before the database is removed.
            _device.Dispose();
            _db.Dispose();
        }

        /// <summary>
        /// Stores a version answer whose supportRegion list holds only the given region.
        /// </summary>
        private void DeviceAnswersVersionFor(string region) =>
            _device.Store(Version, "{\"systemVersion\":\"V1.2\",\"terminalMainVersion\":\"3.4\",\"supportRegion\":[{\"region\":\"" + region + "\"}]}");

        [Fact]
        public async Task LoggingInStoresTheTokenAndReturnsVersionAndCapabilities()
        {
            var device = _device.Listed("SN-LOGIN", DeviceStatus.OnlineNotLogged);
            (_device.Password, _device.Token) = ("pw-1", "tok-1");
            DeviceAnswersVersionFor("GLOBAL");

            var result = await new DeviceControlRepositories(device).AuthRepository.ConnectAsync(true, "pw-1");

            var success = Assert.IsType<ConnectSuccess>(result);
            Assert.Equal(("tok-1", "pw-1", "V1.2"), (success.Token, success.Password, success.VersionInfo.SystemVersion));
            Assert.True(success.SFConfig.ConfigInfo.ScreenPower);
            var body = _device.RequestsTo(Login).Single().Json();
            // The login body carries the serial number, the fixed admin user and the password.
            Assert.Equal(("SN-LOGIN", "admin", "pw-1"), ((string)body["sn"], (string)body["username"], (string)body["password"]));
            DeviceManager.Instance.QueryDeviceModelsBySn("SN-LOGIN", out var stored);
            // The device kept in DeviceManager now holds the token and the user.
            Assert.Equal(("tok-1", "admin"), (stored.Token, stored.user));
            // the checks after the login carry the new token
            Assert.Equal("tok-1", _device.RequestsTo(Version).Single().Token);
        }

        [Theory]
        [InlineData(0, null, typeof(PasswordFail))]
        [InlineData(200, "{\"logined\":false,\"validition\":false,\"waitingTime\":30}", typeof(ExplosionProofLogin))]
        [InlineData(200, "{\"logined\":false,\"validition\":true}", typeof(Logined))]
        [InlineData(500, "{}", typeof(OtherFail))]
        public async Task ARefusedLoginIsReportedByItsCause(int status, string answer, Type expected)
        {
            var device = _device.Listed("SN-REFUSED", DeviceStatus.OnlineNotLogged);
            // With no answer mapped, the device handles the login itself and refuses the wrong
            // password bad with its password error code.
            if (answer != null)
            {
                // Every login gets this raw status and body. validition false with a waitingTime
                // gives ExplosionProofLogin carrying the 30, validition true with logined false
                // gives Logined, and status 500 gives OtherFail with code 500.
                _device.Map("POST", Login, _ => DeviceResponse.Raw(status, answer));
            }

            var result = await new DeviceControlRepositories(device).AuthRepository.ConnectAsync(false, "bad");

            Assert.IsType(expected, result);
            switch (result)
            {
                case PasswordFail fail: Assert.Equal(DeviceStandin.PasswordErrorCode, fail.ErrorCode); break;
                case ExplosionProofLogin wait: Assert.Equal(30, wait.WaitingTime); break;
                case OtherFail other: Assert.Equal(500, other.ErrorCode); break;
            }
            // A refused login ends the sequence before the version is read.
            Assert.Empty(_device.RequestsTo(Version));
        }

        [Fact]
        public async Task VersionRegionAndCapabilityChecksDecideTheResult()
        {
            var device = _device.Listed("SN-CHECKS", DeviceStatus.OnlineNotLogged);
            _device.Password = "pw";
            var auth = new DeviceControlRepositories(device).AuthRepository;

            // no version answer
            _device.Store(Version, null);
            // Each case is checked through both ConnectAsync and Connect, which have to give the
            // same result type.
            Assert.IsType<GetVersionFail>(await auth.ConnectAsync(false, "pw"));
            Assert.IsType<GetVersionFail>(auth.Connect(false, "pw"));

            // a region list without GLOBAL must hold the region of the app language
            DeviceAnswersVersionFor("XX");
            Assert.IsType<UnSupportRegion>(await auth.ConnectAsync(false, "pw"));
            Assert.IsType<UnSupportRegion>(auth.Connect(false, "pw"));
            // The region of the current app language is accepted even when GLOBAL is absent.
            DeviceAnswersVersionFor(CommonAppConfig.AppCurrentLanguage.GetRegion());
            Assert.IsType<ConnectSuccess>(await auth.ConnectAsync(false, "pw"));
            Assert.IsType<ConnectSuccess>(auth.Connect(false, "pw"));

            // no capability answer
            _device.Store(SfConfig, null);
            // This step is reached only because the version check now passes.
            Assert.IsType<GetSFConfigFail>(await auth.ConnectAsync(false, "pw"));
            Assert.IsType<GetSFConfigFail>(auth.Connect(false, "pw"));
        }

        [Fact]
        public async Task CapabilitySectionsTheDeviceLeavesOutReadAsUnsupported()
        {
            var device = _device.Listed("SN-CAPS", DeviceStatus.Online);
            // Only one capability flag is present, and every other section is left out.
            _device.Store(SfConfig, "{\"configInfo\":{\"isSupportWebsocket\":true}}");

            var result = await new DeviceControlRepositories(device).AuthRepository.ConnectAsync(false, _device.Password);

            var info = Assert.IsType<ConnectSuccess>(result).SFConfig.ConfigInfo;
            // what the picture, network, peripherals, about and error-info pages read on opening
            Assert.False(info.BrightConfig.SupportPeriod || info.Network.IsSupportDetection || info.SensorBoard.IsSupportProduct
                         || info.ScreenConfig.PortInfoConfiguration || info.Monitoring.HistoryRecord);
            // no traffic block: not a JT device; no volume block: HDMI volume stays adjustable
            Assert.Null(info.Traffic);
            Assert.Null(info.Volume);
        }

        [Fact]
        public async Task ANetworkErrorIsRetriedThreeTimesUnlessTheDeviceIsOffline()
        {
            // a gateway port that accepts and drops every connection
            var dropper = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port.
            dropper.Start();
            var attempts = 0;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await dropper.AcceptTcpClientAsync();
                    // Each accepted connection is one login attempt.
                    Interlocked.Increment(ref attempts);
                    // read the request to its end so that closing sends no reset
                    var stream = client.GetStream();
                    var buffer = new byte[8192];
                    var received = "";
                    // Reads until the headers have ended and the closing brace of the JSON body
                    // has arrived, or until the client closes.
                    while (!received.Contains("\r\n\r\n") || !received.EndsWith("}"))
                    {
                        var n = await stream.ReadAsync(buffer);
                        if (n == 0) break;
                        received += System.Text.Encoding.UTF8.GetString(buffer, 0, n);
                    }
                }
            });
            try
            {
                var online = _device.Listed("SN-RETRY", DeviceStatus.OnlineNotLogged);
                // The login goes to this port, so every attempt reaches the listener that drops
                // it.
                online.TerminalEntrancePortHttps = ((IPEndPoint)dropper.LocalEndpoint).Port;
                var result = await new DeviceControlRepositories(online).AuthRepository.ConnectAsync(true, "pw", isRetry: true);
                Assert.Equal((int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR, Assert.IsType<OtherFail>(result).ErrorCode);
                // One attempt plus three retries.
                Assert.Equal(4, attempts);

                Assert.IsType<OtherFail>(new DeviceControlRepositories(online).AuthRepository.Connect(true, "pw", isRetry: true));
                // The synchronous Connect retries the same way: 4 more attempts.
                Assert.Equal(8, attempts);

                // without isRetry a network error is not retried
                await new DeviceControlRepositories(online).AuthRepository.ConnectAsync(true, "pw");
                Assert.Equal(9, attempts);

                var offline = _device.Listed("SN-OFFLINE", DeviceStatus.Offline);
                offline.TerminalEntrancePortHttps = online.TerminalEntrancePortHttps;
                await new DeviceControlRepositories(offline).AuthRepository.ConnectAsync(true, "pw", isRetry: true);
                // An offline device gets a single attempt, even with isRetry.
                Assert.Equal(10, attempts);
            }
            finally
            {
                // Stopping the listener makes the pending accept fail, which ends the loop in the
                // background task.
                dropper.Stop();
            }
        }

        [Fact]
        public async Task ChangingThePasswordSendsTheAccountWithTheToken()
        {
            // Model returns a device that already holds the token DeviceStandin accepts.
            var device = _device.Model("SN-PWD");
            _device.Password = "old";

            var result = await new DeviceControlRepositories(device).AuthRepository.ChangePwdAsync(
                new ChangePwdReqData { username = "admin", oldPassword = "old", newPassword = "new" });

            Assert.True(result.IsSuccess);
            var request = _device.RequestsTo("/terminal/core/v1/login/account/modify").Single();
            // The request carries the device's token and both passwords from the request data.
            Assert.Equal((_device.Token, "old", "new"), (request.Token, (string)request.Json()["oldPassword"], (string)request.Json()["newPassword"]));

            // a stale token is refused
            device.Token = "expired";
            // A token the device did not issue comes back as code 401.
            var refused = await new DeviceControlRepositories(device).AuthRepository.ChangePwdAsync(new ChangePwdReqData());
            Assert.Equal(401, refused.Code);
        }
    }
}
