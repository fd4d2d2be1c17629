#nullable disable

using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Asset;

public enum AiBeautifyLocalizeFailKind
{
    None,
    ClientOffline,
    ClientBadResponse,
    WatermarkDetected
}
