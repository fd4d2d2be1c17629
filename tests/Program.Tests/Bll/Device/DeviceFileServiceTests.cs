/*
 * Checks the parts of DeviceFileService that need no transfer: picking a free local file name for
 * a download, and the bind and selection bookkeeping behind IDeviceFileService. Each test gets its
 * own temporary folder, which is deleted with its contents afterwards.
 */
using Brireria.Bll.Device;
using Xunit;

namespace Program.Tests.Bll.Device
{
    /// <summary>The parts of the device file service that hold no native (libcurl) call.</summary>
    public class DeviceFileServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "devfiles-" + Guid.NewGuid().ToString("N"));

        public DeviceFileServiceTests() => Directory.CreateDirectory(_folder);

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void ADownloadNeverOverwritesALocalFile()
        {
            var path = Path.Combine(_folder, "log.txt");
            // While nothing exists the path comes back unchanged. With log.txt and log (1).txt
            // present, the next free name is log (2).txt.
            Assert.Equal(path, DeviceFileService.GetAvailableFileName(path));
            File.WriteAllText(path, "");
            File.WriteAllText(Path.Combine(_folder, "log (1).txt"), "");
            Assert.Equal(Path.Combine(_folder, "log (2).txt"), DeviceFileService.GetAvailableFileName(path));
        }

        [Fact]
        public void AnOperationNeedsCredentialsAndTracksTheSelectedDevice()
        {
            // The constructor takes a runner, and this one invokes the work inline.
            IDeviceFileService service = new DeviceFileService(work => work());

            // without a password or address nothing is bound and nothing starts
            Assert.False(service.TryBegin("SN1", "127.0.0.1", 21, ""));
            Assert.False(service.TryBegin("SN1", "", 21, "pw"));
            Assert.False(service.IsBusy);
            Assert.True(service.NeedsRebind("SN1", "127.0.0.1", 21));
            Assert.False(service.NeedsRebind(null, "127.0.0.1", 21));

            // Selecting the same serial twice still leaves HasSelectionChanged true, and selecting
            // binds nothing, so BoundSn stays null.
            service.SelectDevice("SN1");
            service.SelectDevice("SN1");
            Assert.True(service.HasSelectionChanged);
            Assert.Null(service.BoundSn);
        }
    }
}
