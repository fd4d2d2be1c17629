using Brireria.Bll.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.DisplayEcho.Model;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Protocol;
using Device.Standin;
using Program.Tests.Device;
using Xunit;

namespace Program.Tests.Bll.Device
{
    /// <summary>
    /// The screenshot chain's power guard as the batch screenshot service runs it: the device's
    /// screen state first, then the capture through the display-echo repository (the service's
    /// view model holds WPF images, so the guard is driven here with the same two calls).
    /// </summary>
    public class ScreenShotTests : IDisposable
    {
        private const string ShotPath = "/terminal/core/v1/screenshot";
        private readonly DeviceStandin _device = new("SN-SHOT");
        private readonly DeviceControlRepositories _repositories;

        public ScreenShotTests()
        {
            _repositories = new DeviceControlRepositories(_device.Model("SN-SHOT"));
            _device.Map("POST", ShotPath, _ => DeviceResponse.Ok(new { path = "/sdcard/shot/1.jpg" }));
            _device.Files["/sdcard/shot/1.jpg"] = new byte[] { 0xFF, 0xD8, 0x01 };
        }

        public void Dispose() => _device.Dispose();

        private Task<(byte[] data, bool closed)> Capture(string state)
        {
            _device.Store("/terminal/core/v1/screen/status", "{\"status\":\"" + state + "\"}");
            var screenStatus = _repositories.ScreenStatusRepository;
            return ScreenShotPowerGuard.CaptureAsync(
                async token =>
                {
                    var done = new TaskCompletionSource<ResultData<ScreenStatusData>>(TaskCreationOptions.RunContinuationsAsynchronously);
                    screenStatus.GetScreenState(r => done.TrySetResult(r));
                    return (await done.Task.WaitAsync(TimeSpan.FromSeconds(5), token)).Data.Status;
                },
                token => _repositories.DisplayEchoRepository.GetScreenShotV2(new ScreenShotRequestData(800, 600, "jpg"), token),
                CancellationToken.None);
        }

        [Fact]
        public async Task AClosedScreenIsNotCapturedAndAnOpenOneIs()
        {
            Assert.Equal((null, true), await Capture("CLOSE"));
            Assert.Empty(_device.RequestsTo(ShotPath));

            var (data, closed) = await Capture("OPEN");
            Assert.False(closed);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0x01 }, data);
            Assert.Equal(800, (int)_device.RequestsTo(ShotPath).Single().Json()["width"]);

            // an unconfirmed state stops the chain before the capture
            await Assert.ThrowsAsync<InvalidOperationException>(() => Capture("STANDBY"));
            Assert.Single(_device.RequestsTo(ShotPath));

            // a request replaced meanwhile is dropped
            await Assert.ThrowsAsync<OperationCanceledException>(() => ScreenShotPowerGuard.CaptureAsync(
                _ => Task.FromResult("OPEN"), _ => Task.FromResult(new byte[1]), CancellationToken.None, () => false));
        }

        /// <summary>
        /// The tile takes the image of an automatic or a manual screenshot, and the monitoring window opens on
        /// it; the hint states (offline, logged out, …) show their icon instead. (The tile's image is a WPF
        /// bitmap, so the two checks the tile and the window ask are asked here.)
        /// </summary>
        [Fact]
        public void OnlyTheScreenshotStatesShowTheirImage()
        {
            var states = Enum.GetValues<ScreenShotState>();
            Assert.Equal(new[] { ScreenShotState.ScreenShot, ScreenShotState.ManualScreenShot }, states.Where(s => s.IsScreenShot()));
            Assert.Equal(new[] { ScreenShotState.ScreenShot, ScreenShotState.ManualScreenShot }, states.Where(s => s.IsDisplayScreenShot()));
        }
    }
}
