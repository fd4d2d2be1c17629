/*
 * Holds the layers of one page's detail canvas. It loads them from the asset store's layers.json
 * and falls back to parsing the page's index.html when that file is absent or yields no layers.
 * When loading from JSON, each local image source is redirected to a file of the same name inside
 * the store's images directory, and http(s) URLs are kept. Snapshot hands out a copy, and
 * ReplaceAll swaps the whole list, so callers never edit the held list directly.
 */
using System.IO;
using System.Text.Json;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 详情画布图层：优先读 layers.json；加载时将图片 Src 收口到业务侧 images 统一目录。
/// </summary>
internal sealed class AiBeautifyLayerStore
{
    private readonly List<AiBeautifyLayer> _layers = new();

    /// <summary>
    /// Each read builds a new list, so a held snapshot does not change when ReplaceAll runs later.
    /// </summary>
    public IReadOnlyList<AiBeautifyLayer> Snapshot => _layers.ToList();

    public void ReplaceAll(IEnumerable<AiBeautifyLayer> layers)
    {
        _layers.Clear();
        // The input is enumerated only after clearing, so the lazy Select from LoadOrParse runs
        // Relocalize at this point.
        _layers.AddRange(layers);
    }

    public static AiBeautifyLayerStore LoadOrParse(string playListUuid, string pageUuid, AiBeautifyAssetStore store)
    {
        var bag = new AiBeautifyLayerStore();
        var jsonPath = store.LayersJsonPath(playListUuid, pageUuid);
        if (File.Exists(jsonPath))
        {
            // Malformed JSON throws from Deserialize. A JSON null is treated as an empty list.
            var list = JsonSerializer.Deserialize<List<AiBeautifyLayer>>(File.ReadAllText(jsonPath)) ?? new List<AiBeautifyLayer>();
            bag.ReplaceAll(list.Select(l => Relocalize(l, store.ImagesDir)));
            // An empty layers.json counts as missing, so the HTML fallback runs.
            if (bag.Snapshot.Count > 0)
                return bag;
        }
        var html = store.IndexHtmlPath(playListUuid, pageUuid);
        // With no usable JSON and no index.html, the store comes back empty.
        if (!File.Exists(html))
            return bag;
        var layers = AiBeautifyHtmlLayerParser.Parse(File.ReadAllText(html), store.ImagesDir);
        bag.ReplaceAll(layers);
        return bag;
    }

    /// <summary>图片 Src 收口到业务侧统一 images 目录（http(s) 保持原样）。</summary>
    private static AiBeautifyLayer Relocalize(AiBeautifyLayer layer, string imagesDir)
    {
        if (!string.Equals(layer.Type, "image", StringComparison.OrdinalIgnoreCase))
            return layer;
        // A null Src is allowed here because ResolveLocalPath returns null for it, and the
        // equality check below then keeps the original layer.
        var resolved = ResolveLocalPath(layer.Src!, imagesDir);
        // An unchanged source returns the same instance. Otherwise a copy is built with every
        // field carried over and only Src replaced, which can become null for a whitespace source.
        if (string.Equals(layer.Src, resolved, StringComparison.Ordinal))
            return layer;
        return new AiBeautifyLayer
        {
            Id = layer.Id,
            Type = layer.Type,
            Left = layer.Left,
            Top = layer.Top,
            Width = layer.Width,
            Height = layer.Height,
            Src = resolved,
            Text = layer.Text,
            Font = layer.Font,
            FontSize = layer.FontSize,
            Color = layer.Color
        };
    }

    /// <summary>将历史 Src 指向统一 images 目录（http 保持原样）。</summary>
    private static string? ResolveLocalPath(string src, string imagesRoot)
    {
        if (string.IsNullOrWhiteSpace(src))
            return null;
        if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return src;
        // Backslashes are normalised first so Windows-style paths split correctly. For example,
        // "C:\old\a.png" gives "a.png", which then becomes imagesRoot/a.png.
        var name = Path.GetFileName(src.Replace('\\', '/'));
        // A source ending in a separator has no file name and resolves to null.
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return Path.Combine(imagesRoot, name);
    }
}
