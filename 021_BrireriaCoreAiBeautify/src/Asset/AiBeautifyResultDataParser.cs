/*
 * Turns the beautify result JSON into an AiBeautifyResultPayload. The result needs an object
 * "output" with a non-blank string "renderHtml", and otherwise it is null. The "manifest" is
 * optional. Its fonts and layers keep only object entries, and their fields go through GetString.
 * Canvas width and height are set only when they are whole numbers that fit in Int32. JSON that
 * fails to parse is logged and gives null.
 */
using System;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Model;
using System.Text.Json;

namespace Brireria.Core.AiBeautify.Asset;

public static class AiBeautifyResultDataParser
{
    public static AiBeautifyResultPayload TryParse(string resultDataJson)
    {
        // Null or blank input returns null without logging.
        if (string.IsNullOrWhiteSpace(resultDataJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(resultDataJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object) return null;
            var html = string.Empty;
            if (output.TryGetProperty("renderHtml", out var rh) && rh.ValueKind == JsonValueKind.String) html = rh.GetString() ?? string.Empty;
            // A value such as "renderHtml": 5 or "  " gives null, even when a manifest is present.
            if (string.IsNullOrWhiteSpace(html)) return null;
            var fonts = new System.Collections.Generic.List<AiBeautifyManifestFont>();
            var layers = new System.Collections.Generic.List<AiBeautifyManifestLayer>();
            // These stay null when the canvas or a dimension is missing or not numeric, or is not
            // an Int32; for example, width 1080.5 leaves cw null.
            int? cw = null, ch = null;
            if (output.TryGetProperty("manifest", out var man) && man.ValueKind == JsonValueKind.Object)
            {
                if (man.TryGetProperty("fonts", out var fs) && fs.ValueKind == JsonValueKind.Array)
                    foreach (var el in fs.EnumerateArray())
                        if (el.ValueKind == JsonValueKind.Object)
                            fonts.Add(new AiBeautifyManifestFont { Family = GetString(el, "family"), Url = GetString(el, "url") });
                if (man.TryGetProperty("layers", out var ls) && ls.ValueKind == JsonValueKind.Array)
                    foreach (var el in ls.EnumerateArray())
                        if (el.ValueKind == JsonValueKind.Object)
                            layers.Add(new AiBeautifyManifestLayer { Type = GetString(el, "type"), Src = GetString(el, "src") });
                if (man.TryGetProperty("canvas", out var canvasEl) && canvasEl.ValueKind == JsonValueKind.Object)
                {
                    if (canvasEl.TryGetProperty("width", out var we) && we.ValueKind == JsonValueKind.Number && we.TryGetInt32(out var wi)) cw = wi;
                    if (canvasEl.TryGetProperty("height", out var he) && he.ValueKind == JsonValueKind.Number && he.TryGetInt32(out var hi)) ch = hi;
                }
            }
            // Fonts and Layers are empty lists, not null, when the manifest or its arrays are
            // absent.
            return new AiBeautifyResultPayload { RenderHtml = html, Fonts = fonts, Layers = layers, CanvasWidth = cw, CanvasHeight = ch };
        }
        catch (JsonException ex)
        {
            NLogHelper.LogError(LogModuleType.Client, $"【AiBeautify】resultData JSON 解析失败: {ex.Message}");
            return null;
        }
    }

    private static string GetString(JsonElement el, string name)
    {
        // A missing property or a non-string value such as a number gives null.
        return el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }
}
