/*
 * Converts between the editable TbPublicSdkUiModel form and a TbPublicSdkConfig. Validation picks
 * the IP or domain text by HostMode, checks it and then the port, and reports the first failing
 * field. The reverse mapping splits a stored host back into the IP or domain box.
 */
using System;
using System.Text.RegularExpressions;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public sealed partial class TbPublicSdkUiAdapter
    {
        /// <summary>
        /// Requires at least one dot and labels of 1–63 letters, digits or inner hyphens. The last
        /// label must be 2–63 letters and the whole name at most 253 characters, so "device.local"
        /// passes but a bare "localhost" does not.
        /// </summary>
        [GeneratedRegex("^(?=.{1,253}$)(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\\.)+[A-Za-z]{2,63}$")]
        private static partial Regex DomainRegex();

        public bool TryCreateBusinessConfig(TbPublicSdkUiModel model, out TbPublicSdkConfig? config, out TbPublicSdkValidationError error)
        {
            config = null;
            // Only the exact, case-sensitive "Ip" selects IP mode; any other HostMode is validated
            // as a domain.
            var host = string.Equals(model.HostMode, "Ip", StringComparison.Ordinal) ? model.IpText : model.DomainText;
            var isHostValid = string.Equals(model.HostMode, "Ip", StringComparison.Ordinal)
                ? IsBareIpv4(host)
                : DomainRegex().IsMatch(host.Trim());
            if (!isHostValid)
            {
                error = string.Equals(model.HostMode, "Ip", StringComparison.Ordinal)
                    ? TbPublicSdkValidationError.IpFormat
                    : TbPublicSdkValidationError.DomainFormat;
                return false;
            }

            // The default PortText "0" fails here, as do non-numeric text and values above 65535.
            if (!int.TryParse(model.PortText, out var port) || port is < 1 or > 65535)
            {
                error = TbPublicSdkValidationError.PortRange;
                return false;
            }

            config = new TbPublicSdkConfig(host.Trim(), port, 10000, model.IsEncrypt);
            error = TbPublicSdkValidationError.None;
            return true;
        }

        public TbPublicSdkUiModel ToUiModel(TbPublicSdkConfig? config)
        {
            return new TbPublicSdkUiModel
            {
                HostMode = string.IsNullOrWhiteSpace(config?.Host) || IsBareIpv4(config?.Host ?? string.Empty) ? "Ip" : "Domain",
                DomainText = IsBareIpv4(config?.Host ?? string.Empty) ? string.Empty : config?.Host ?? string.Empty,
                IpText = IsBareIpv4(config?.Host ?? string.Empty) ? config?.Host ?? string.Empty : string.Empty,
                PortText = config?.Port.ToString() ?? "0",
                IsEncrypt = config?.IsEncrypt ?? false,
                IsConfigured = config is not null
            };
        }

        private static bool IsBareIpv4(string value)
            => System.Net.IPAddress.TryParse(value.Trim(), out var address)
               && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }
}
