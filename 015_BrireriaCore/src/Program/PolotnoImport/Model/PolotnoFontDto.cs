/*
 * Maps one JSON font entry: a family name plus its file URL, each empty when absent.
 */
namespace Brireria.Core.Program.PolotnoImport.Model;

public sealed class PolotnoFontDto
{
    [Newtonsoft.Json.JsonProperty("fontFamily")]
    public string FontFamily { get; set; } = string.Empty;

    [Newtonsoft.Json.JsonProperty("url")]
    public string Url { get; set; } = string.Empty;
}
