/*
 * Describes the root JSON object of a Polotno store: canvas size, unit, DPI and schema version,
 * plus the font, page and audio lists. Newtonsoft maps each property to the key named in its
 * attribute.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>
/// Polotno Studio store 根节点 DTO（JSON 序列化/反序列化）。
/// </summary>
public sealed class PolotnoStoreDto
{
    [JsonProperty("width")] public double Width { get; set; }
    [JsonProperty("height")] public double Height { get; set; }
    [JsonProperty("schemaVersion")] public double SchemaVersion { get; set; }
    [JsonProperty("unit")] public string? Unit { get; set; }
    [JsonProperty("dpi")] public double Dpi { get; set; }
    /// <summary>
    /// Audio entries stay as raw JToken items with no typed model. Unlike Fonts and Pages, this
    /// list starts as null.
    /// </summary>
    [JsonProperty("audios")] public List<JToken>? Audios { get; set; }
    [JsonProperty("fonts")] public List<PolotnoFontDto> Fonts { get; set; } = new();
    [JsonProperty("pages")] public List<PolotnoPageDto> Pages { get; set; } = new();
}
