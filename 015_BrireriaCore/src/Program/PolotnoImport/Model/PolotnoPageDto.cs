/*
 * Newtonsoft.Json maps one design page: its id, duration, background string and top-level
 * elements. Children starts empty, so a page without that key yields no elements.
 */
namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>插件设计 JSON 的页面。</summary>
public sealed class PolotnoPageDto
{
    [Newtonsoft.Json.JsonProperty("id")]
    public string? Id { get; set; }

    [Newtonsoft.Json.JsonProperty("duration")]
    public double Duration { get; set; }

    [Newtonsoft.Json.JsonProperty("background")]
    public string? Background { get; set; }

    [Newtonsoft.Json.JsonProperty("children")]
    public List<PolotnoElementDto> Children { get; set; } = [];
}
