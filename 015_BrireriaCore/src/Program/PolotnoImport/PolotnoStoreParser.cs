/*
 * Turns Polotno store JSON into DTOs and pulls out what the font and media steps need.
 * ParseSinglePage deserializes with Newtonsoft.Json and rejects an empty page list. It keeps only
 * the first page and logs a warning when there are more. The two collectors walk the page's
 * element tree depth-first, nested children included. One gathers the font families of text
 * elements without duplicates, ignoring case. The other gathers image, svg and gif elements in the
 * order they are visited.
 */
using Brireria.Base.Log;
using Brireria.Core.Program.PolotnoImport.Model;
using Newtonsoft.Json;

namespace Brireria.Core.Program.PolotnoImport;

internal static class PolotnoStoreParser
{
    public static PolotnoTransformResult<(PolotnoStoreDto Store, PolotnoPageDto Page)> ParseSinglePage(string json)
    {
        PolotnoStoreDto store;
        try
        {
            // A null result, for example from the JSON literal null, is thrown here so the catch
            // turns it into the same JSON_PARSE_FAILED result as malformed input.
            store = JsonConvert.DeserializeObject<PolotnoStoreDto>(json)
                    ?? throw new InvalidOperationException("JSON 反序列化失败");
        }
        catch (Exception ex)
        {
            return PolotnoTransformResult<(PolotnoStoreDto, PolotnoPageDto)>.Fail(
                "JSON 解析失败: " + ex.Message,
                "JSON_PARSE_FAILED");
        }

        if (store.Pages.Count == 0)
        {
            return PolotnoTransformResult<(PolotnoStoreDto, PolotnoPageDto)>.Fail(
                "Polotno JSON 中 pages 为空",
                "POLotno_EMPTY_PAGES");
        }

        // Pages after the first are ignored; only the warning records that they existed.
        if (store.Pages.Count > 1)
        {
            NLogHelper.LogWarn(
                LogModuleType.Program,
                $"Polotno JSON pages={store.Pages.Count}，预研取 pages[0]");
        }

        var page = store.Pages[0];
        return PolotnoTransformResult<(PolotnoStoreDto, PolotnoPageDto)>.Ok((store, page));
    }

    public static List<string> CollectUsedFontFamilies(PolotnoPageDto page)
    {
        var fonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        WalkElements(page.Children, el =>
        {
            if (string.Equals(el.Type, "text", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(el.FontFamily))
            {
                // The set ignores case, so "Roboto" and "roboto" count once, and the spelling seen
                // first is kept.
                fonts.Add(el.FontFamily!);
            }
        });
        return fonts.ToList();
    }

    public static List<PolotnoElementDto> CollectMediaElements(PolotnoPageDto page)
    {
        var list = new List<PolotnoElementDto>();
        WalkElements(page.Children, el =>
        {
            // A null type becomes empty and so matches none of the media types.
            var type = el.Type ?? string.Empty;
            if (type.Equals("image", StringComparison.OrdinalIgnoreCase)
                || type.Equals("svg", StringComparison.OrdinalIgnoreCase)
                || type.Equals("gif", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(el);
            }
        });
        return list;
    }

    /// <summary>
    /// Pre-order recursion: each parent is visited before its children, and deep nesting grows the
    /// call stack.
    /// </summary>
    private static void WalkElements(IEnumerable<PolotnoElementDto> elements, Action<PolotnoElementDto> visit)
    {
        foreach (var el in elements)
        {
            visit(el);
            if (el.Children.Count > 0)
                WalkElements(el.Children, visit);
        }
    }
}
