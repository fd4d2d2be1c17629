/*
 * Maps a TbPublicSdkConfig to a display record, showing "--" for an absent host or a non-positive
 * port. It also flags whether a host is configured and whether that host parses as an IP address.
 */
using System.Net;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.UI.ModelMapping.Mapping;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

public sealed record TbPublicSdkAboutModel(string Host, string Port, bool IsConfigured, bool IsIpAddress) : IUiModel;

[ModelAdapter(typeof(TbPublicSdkAboutModel), typeof(TbPublicSdkConfig))]
public sealed class TbPublicSdkAboutAdapter : ModelAdapter<TbPublicSdkAboutModel, TbPublicSdkConfig>
{
    public override TbPublicSdkAboutModel ToUi(TbPublicSdkConfig config) => ToAboutModel(config);

    public TbPublicSdkAboutModel ToAboutModel(TbPublicSdkConfig config)
    {
        var isConfigured = config != null && !string.IsNullOrWhiteSpace(config.Host);
        var isIpAddress = !isConfigured || IPAddress.TryParse(config.Host, out _);
        // A port of 0 or below, or a null config, is shown as "--".
        return new TbPublicSdkAboutModel(
            isConfigured ? config.Host : "--",
            config != null && config.Port > 0 ? config.Port.ToString() : "--",
            isConfigured,
            isIpAddress);
    }
}
