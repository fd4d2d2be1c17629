/*
 * These tests exercise the shared RealTimeLogService singleton. Each test reserves a free loopback
 * port, has the service create a TCP server for a device serial on it, and sends StartLogSocket to
 * DeviceStandin through SendStartLogSocketCommand. It then polls a list that the service's log
 * callback fills until the device's lines arrive. The constructor installs that callback and
 * Dispose clears it, so one test's lines never land in another test's list. All tests here share
 * one non-parallel collection because they change the same service state.
 */
using Brireria.Bll.Device.RealTimeLog;
using brireria.Core.Device.Model.Protocol;
using Device.Standin;
using Program.Tests.Device;
using Xunit;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// Real-time log of the debug tools: a local TCP server on 127.0.0.1 that the device stand-in connects to
    /// after the StartLogSocket command.
    /// </summary>
    [Collection(RealTimeLogCollection.Name)]
    public class RealTimeLogTests : IDisposable
    {
        private readonly DeviceStandin _device = new();
        /// <summary>
        /// Filled from the service's callback, which may run off the test thread, so additions take
        /// a lock on the list.
        /// </summary>
        private readonly List<(string Source, RealTimeLogEntry Entry)> _received = new();

        public RealTimeLogTests()
        {
            RealTimeLogService.Instance.SetLogReceivedCallback((source, entry) => { lock (_received) _received.Add((source, entry)); });
        }

        public void Dispose()
        {
            RealTimeLogService.Instance.SetLogReceivedCallback(null);
            _device.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port. The listener is stopped at once so
        /// the service can bind the number, though another process could take it in between.
        /// </summary>
        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task<ResultData<object>> StartOnDevice(string sn, int port)
        {
            // Turns the callback-based send into an awaitable result. TrySetResult keeps a second
            // callback from throwing.
            var sent = new TaskCompletionSource<ResultData<object>>();
            RealTimeLogService.Instance.SetDeviceModel(_device.Model(sn));
            RealTimeLogService.Instance.SendStartLogSocketCommand(DeviceStandin.IpAddress, port, r => sent.TrySetResult(r));
            // WaitAsync throws a TimeoutException after ten seconds, so an unanswered command
            // fails the test instead of hanging it.
            return await sent.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        private async Task WaitForLines(int count)
        {
            // Polls up to 100 times at 50 ms, about five seconds, and stops early once enough
            // lines have arrived. It never fails by itself; a shortfall shows up in the assertions
            // that follow.
            for (var i = 0; i < 100 && _received.Count < count; i++)
            {
                await Task.Delay(50);
            }
        }

        [Fact]
        public async Task TheDeviceSendsItsLogLinesToTheLocalServerUnderItsSerial()
        {
            var port = FreePort();
            var connected = 0;
            // Only the connection callback is supplied, and it counts how many times the device
            // connects.
            var server = RealTimeLogService.Instance.CreateTcpServerForDevice("SN-RT", DeviceStandin.IpAddress, port, null, null, () => connected++, null);
            Assert.NotNull(server);
            RealTimeLogService.Instance.RegisterDevice("SN-RT", DeviceStandin.IpAddress);

            Assert.True((await StartOnDevice("SN-RT", port)).IsSuccess);
            await WaitForLines(2);

            Assert.Equal(_device.RealTimeLogLines, _received.Select(r => r.Entry.Message));
            Assert.All(_received, r => Assert.Equal(("SN-RT", LogType.设备日志), (r.Source, r.Entry.Type)));
            // Exactly one connection is expected for a single StartLogSocket.
            Assert.Equal(1, connected);
            Assert.True(RealTimeLogService.Instance.IsPortUsedByThisSoftware(port));

            RealTimeLogService.Instance.UnregisterDevice("SN-RT");
            // Unregistering the only device using this port is expected to release the server.
            Assert.False(RealTimeLogService.Instance.IsPortUsedByThisSoftware(port));
        }

        [Fact]
        public async Task DevicesShareAPortsServerAndUnknownSendersAreNamedByAddress()
        {
            var port = FreePort();
            var first = RealTimeLogService.Instance.CreateTcpServerForDevice("SN-A", DeviceStandin.IpAddress, port, null, null, null, null);
            var second = RealTimeLogService.Instance.CreateTcpServerForDevice("SN-B", DeviceStandin.IpAddress, port, null, null, null, null);
            // A second device on the same port is expected to get the very same server instance.
            Assert.Same(first, second);

            // no device registered under the stand-in's address: its lines carry the address
            await StartOnDevice("SN-A", port);
            await WaitForLines(2);
            // RegisterDevice was never called for this address, so the source is expected to be
            // the sender's IP, not a serial.
            Assert.All(_received, r => Assert.Equal(DeviceStandin.IpAddress, r.Source));

            // the server stays while another device uses it
            RealTimeLogService.Instance.UnregisterDevice("SN-A");
            Assert.True(RealTimeLogService.Instance.IsPortUsedByThisSoftware(port));
            RealTimeLogService.Instance.UnregisterDevice("SN-B");
            Assert.False(RealTimeLogService.Instance.IsPortUsedByThisSoftware(port));

            // a port another process holds gives no server
            using var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            taken.Start();
            var takenPort = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
            Assert.Null(RealTimeLogService.Instance.CreateTcpServerForDevice("SN-C", DeviceStandin.IpAddress, takenPort, null, null, null, null));
        }
    }

    /// <summary>
    /// DisableParallelization keeps these tests from running alongside others that touch the
    /// singleton.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class RealTimeLogCollection
    {
        public const string Name = "RealTimeLogService";
    }
}
