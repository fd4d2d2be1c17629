/*
 * The tests check TbPublicSdkUiAdapter, which converts between the form model and the
 * tracking-host config. A valid form is turned into a config, started on DeviceStandin through a
 * service from TbPublicSdkServiceFactory, then read back with GetAsync and mapped back into a
 * form. A second test tabulates the validation error that each kind of bad input produces in each
 * host mode.
 */
using Brireria.Bll.TbPublicSdk;
using Brireria.UI.Toolsmenu.ViewModel;
using Device.Standin;
using Program.Tests.Device;
using Xunit;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// Tracking-host SDK setup: the form is turned into the device config, started on the device stand-in and read back
    /// into the form. The encryption and public-SDK dialogs validate in their WPF code-behind only.
    /// </summary>
    public class TbPublicSdkTests : IDisposable
    {
        private readonly DeviceStandin _device = new();
        private readonly TbPublicSdkUiAdapter _adapter = new();

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task TheFormIsAppliedToTheDeviceAndReadBack()
        {
            var device = _device.Model("SN-TB");
            // The domain is padded with spaces. The read-back expects it trimmed.
            var form = new TbPublicSdkUiModel { HostMode = "Domain", DomainText = " host.example.com ", PortText = "9000", IsEncrypt = true };

            Assert.True(_adapter.TryCreateBusinessConfig(form, out var config, out var error));
            Assert.Equal(TbPublicSdkValidationError.None, error);
            Assert.True((await TbPublicSdkServiceFactory.Create(device).StartAsync(device, config)).IsSuccess);

            var read = await TbPublicSdkServiceFactory.Create(device).GetAsync(device);
            var shown = _adapter.ToUiModel(read.Data);
            // In Domain mode the IP field is expected to come back empty, with IsConfigured set
            // once a config exists.
            Assert.Equal(("Domain", "host.example.com", "", "9000", true, true),
                (shown.HostMode, shown.DomainText, shown.IpText, shown.PortText, shown.IsEncrypt, shown.IsConfigured));
        }

        [Fact]
        public void AddressAndPortAreCheckedByHostMode()
        {
            // Discards the built config and returns only the validation error.
            TbPublicSdkValidationError Check(string mode, string ip, string domain, string port)
            {
                _adapter.TryCreateBusinessConfig(new TbPublicSdkUiModel { HostMode = mode, IpText = ip, DomainText = domain, PortText = port }, out _, out var error);
                return error;
            }

            // Port 1 passes, while 0 and 65536 below fail, so these cases bound the accepted range
            // to 1 through 65535.
            Assert.Equal(TbPublicSdkValidationError.None, Check("Ip", "10.0.0.9", "", "1"));
            // In Ip mode both an IPv6 address and a host name are rejected as IpFormat.
            Assert.Equal(TbPublicSdkValidationError.IpFormat, Check("Ip", "fe80::1", "", "9000"));
            Assert.Equal(TbPublicSdkValidationError.IpFormat, Check("Ip", "host.example.com", "", "9000"));
            // A single-label name such as localhost is rejected as DomainFormat.
            Assert.Equal(TbPublicSdkValidationError.DomainFormat, Check("Domain", "", "localhost", "9000"));
            Assert.Equal(TbPublicSdkValidationError.PortRange, Check("Ip", "10.0.0.9", "", "0"));
            Assert.Equal(TbPublicSdkValidationError.PortRange, Check("Domain", "", "a.example.com", "65536"));

            // an empty config shows an unconfigured IP form
            var empty = _adapter.ToUiModel(null);
            // A null config is expected to map to Ip mode with port "0" and IsConfigured false.
            Assert.Equal(("Ip", "0", false), (empty.HostMode, empty.PortText, empty.IsConfigured));
        }
    }
}
