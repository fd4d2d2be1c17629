using Newtonsoft.Json;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// One font file for the preview player: its name and local path.
/// </summary>
public class FontInfo
{
    [JsonProperty("fontName")]
    public string FontName { get; set; }

    [JsonProperty("fontPath")]
    public string FontPath { get; set; }
}
