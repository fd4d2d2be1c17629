using Newtonsoft.Json;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// Fonts the preview player registers, passed to it as the -fontPath JSON.
/// </summary>
public class PriviewFonts
{
    [JsonProperty("fontInfos")]
    public List<FontInfo> FontInfos { get; set; } = new List<FontInfo>();
}
