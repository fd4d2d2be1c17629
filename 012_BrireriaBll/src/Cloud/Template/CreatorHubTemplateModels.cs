/*
 * Deserializes creator-hub template payloads with Newtonsoft.Json and maps them to the app's
 * TemplateItemModel and TemplateDetailModel. The server may send the same data under several names
 * (list/records/items/value, id/templateId/uuid, several cover fields), so each DTO keeps every
 * variant and a Resolve or To method picks one by a fixed priority. A list payload goes through
 * CreatorHubTemplateListData.ResolveItems and then CreatorHubTemplateDto.ToModel for each entry. A
 * detail payload goes through ResolveDetail and then ToDetailModel, which adds the cleaned
 * per-language file map and one chosen file URL; category names are localized through
 * CreatorHubCategoryDto.ResolveName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Brireria.Base.Utils.Helper;

namespace Brireria.BLL.Cloud.Template;

/// <summary>
/// 创作者中心模板列表 POST body data.data（code==0）对齐 WEB：
/// list | records | items | value, total, skip, top；可选 stats
/// </summary>
internal sealed class CreatorHubTemplateListData
{
    [JsonProperty("total")]
    public int Total { get; set; }

    [JsonProperty("skip")]
    public int Skip { get; set; }

    [JsonProperty("top")]
    public int Top { get; set; }

    [JsonProperty("list")]
    public List<CreatorHubTemplateDto> List { get; set; }

    [JsonProperty("records")]
    public List<CreatorHubTemplateDto> Records { get; set; }

    [JsonProperty("items")]
    public List<CreatorHubTemplateDto> Items { get; set; }

    [JsonProperty("value")]
    public List<CreatorHubTemplateDto> Value { get; set; }

    [JsonProperty("stats")]
    public CreatorHubTemplateStats Stats { get; set; }

    /// <summary>
    /// 兼容 value/list/records/items：优先返回非空列表，
    /// 均为空时再按同样顺序返回非 null 列表。
    /// </summary>
    public IReadOnlyList<CreatorHubTemplateDto> ResolveItems()
    {
        // A non-empty list wins over an empty one. For example, with Value empty and List holding
        // 3 items, this check fails and List is returned.
        if (Value is { Count: > 0 })
        {
            return Value;
        }

        if (List is { Count: > 0 })
        {
            return List;
        }

        if (Records is { Count: > 0 })
        {
            return Records;
        }

        if (Items is { Count: > 0 })
        {
            return Items;
        }

        // Reached only when every list is null or empty. The first non-null one is returned even
        // if it is empty, so callers get an empty list rather than null.
        if (Value != null)
        {
            return Value;
        }

        if (List != null)
        {
            return List;
        }

        if (Records != null)
        {
            return Records;
        }

        if (Items != null)
        {
            return Items;
        }

        // Never returns null: if all four properties are null, an empty array is returned.
        return Array.Empty<CreatorHubTemplateDto>();
    }
}

/// <summary>
/// 模板详情 POST body data.data（code==0）：value 或扁平模板 + templateFiles
/// </summary>
internal sealed class CreatorHubTemplateDetailData
{
    [JsonProperty("value")]
    public CreatorHubTemplateDto Value { get; set; }

    [JsonProperty("id")]
    public object IdRaw { get; set; }

    [JsonProperty("templateFiles")]
    public Dictionary<string, string> TemplateFiles { get; set; }

    public CreatorHubTemplateDto ResolveDetail()
    {
        // A nested value object takes priority over the flat id/templateFiles fields.
        if (Value != null)
        {
            return Value;
        }

        // In the flat shape, only the id and templateFiles fields are carried over. Name, cover
        // and size are left at their defaults.
        if (IdRaw != null || TemplateFiles != null)
        {
            return new CreatorHubTemplateDto
            {
                IdRaw = IdRaw,
                TemplateFiles = TemplateFiles
            };
        }

        // Null when the payload has neither a nested value nor any flat fields. Callers must check
        // for this.
        return null;
    }
}

/// <summary>
/// Counts read from the optional stats object of a list payload. ResolveItems does not use them.
/// </summary>
internal sealed class CreatorHubTemplateStats
{
    [JsonProperty("draft")]
    public int Draft { get; set; }

    [JsonProperty("published")]
    public int Published { get; set; }

    [JsonProperty("recommended")]
    public int Recommended { get; set; }

    [JsonProperty("total")]
    public int Total { get; set; }
}

/// <summary>
/// One template card or detail as sent by the server. Alternative field names all stay nullable,
/// and ToModel and ToDetailModel collapse them into a single value each.
/// </summary>
internal sealed class CreatorHubTemplateDto
{
    /// <summary>
    /// Declared as object so a numeric or a string id both deserialize. CoalesceId turns it into a
    /// string.
    /// </summary>
    [JsonProperty("id")]
    public object IdRaw { get; set; }

    /// <summary>
    /// 社区平台可能下发 templateId（与 id 等价）
    /// </summary>
    [JsonProperty("templateId")]
    public object TemplateIdRaw { get; set; }

    /// <summary>
    /// 社区广场卡片的 UUID，与 id/templateId 同等可选
    /// </summary>
    [JsonProperty("uuid")]
    public string Uuid { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("coverUrl")]
    public string CoverUrl { get; set; }

    [JsonProperty("cover")]
    public string Cover { get; set; }

    [JsonProperty("thumbnail")]
    public string Thumbnail { get; set; }

    [JsonProperty("thumbnailUrl")]
    public string ThumbnailUrl { get; set; }

    [JsonProperty("previewUrl")]
    public string PreviewUrl { get; set; }

    [JsonProperty("width")]
    public int Width { get; set; }

    [JsonProperty("height")]
    public int Height { get; set; }

    [JsonProperty("designWidth")]
    public int DesignWidth { get; set; }

    [JsonProperty("designHeight")]
    public int DesignHeight { get; set; }

    [JsonProperty("templateFiles")]
    public Dictionary<string, string> TemplateFiles { get; set; }

    [JsonProperty("resolution")]
    public string Resolution { get; set; }

    /// <summary>
    /// 模板分类列表（社区广场 POST）。可能为多语言字典。
    /// </summary>
    [JsonProperty("categories")]
    public List<CreatorHubCategoryDto> Categories { get; set; }

    /// <summary>
    /// 模板卡片背景色起点。空表示未提取。
    /// </summary>
    [JsonProperty("bgColorStart")]
    public string BgColorStart { get; set; }

    /// <summary>
    /// 模板卡片背景色终点。空表示未提取。
    /// </summary>
    [JsonProperty("bgColorEnd")]
    public string BgColorEnd { get; set; }

    public TemplateItemModel ToModel(string preferredLanguage = null)
    {
        // A width or height of zero or less falls back to the design size. For example, Width 0
        // with DesignWidth 1920 gives w = 1920.
        var w = Width > 0 ? Width : DesignWidth;
        var h = Height > 0 ? Height : DesignHeight;
        // A blank preferredLanguage is replaced by the current cloud language tag, so categories
        // are still localized.
        var lang = string.IsNullOrWhiteSpace(preferredLanguage)
            ? LanguageHelper.GetCurrentCloudLanguageTag()
            : preferredLanguage.Trim();
        // Name and cover use null-coalescing only. An empty but non-null Name or CoverUrl is kept
        // and stops the chain.
        return new TemplateItemModel
        {
            // 模板 ID 优先级：id > templateId > uuid
            Id = CoalesceId(IdRaw, TemplateIdRaw, Uuid),
            Name = Name ?? Title ?? string.Empty,
            CoverUrl = CoverUrl ?? Cover ?? Thumbnail ?? ThumbnailUrl ?? PreviewUrl ?? string.Empty,
            Width = w,
            Height = h,
            ResolutionLabel = ResolveResolutionLabel(w, h),
            CategoryNames = ResolveCategoryNames(Categories, lang),
            BgColorStart = BgColorStart?.Trim() ?? string.Empty,
            BgColorEnd = BgColorEnd?.Trim() ?? string.Empty
        };
    }

    public TemplateDetailModel ToDetailModel(string preferredLanguage)
    {
        // Card fields are taken from ToModel. CategoryNames, however, is resolved again from the
        // raw preferredLanguage, without ToModel's fallback to the current cloud language.
        var card = ToModel(preferredLanguage);
        // The case-insensitive key comparer lets ResolveTemplateFileUrl match "zh-CN" against a
        // "zh-cn" entry.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (TemplateFiles != null)
        {
            foreach (var kv in TemplateFiles)
            {
                // Entries with a blank language key or blank URL are dropped. Surviving keys and
                // values are trimmed, and a later key that trims to the same text overwrites the
                // earlier one.
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                {
                    continue;
                }

                files[kv.Key.Trim()] = kv.Value.Trim();
            }
        }

        var fileUrl = ResolveTemplateFileUrl(files, preferredLanguage);
        return new TemplateDetailModel
        {
            Id = card.Id,
            Name = card.Name,
            CoverUrl = card.CoverUrl,
            Width = card.Width,
            Height = card.Height,
            ResolutionLabel = card.ResolutionLabel,
            CategoryNames = ResolveCategoryNames(Categories, preferredLanguage),
            BgColorStart = card.BgColorStart,
            BgColorEnd = card.BgColorEnd,
            TemplateFiles = files,
            TemplateFileUrl = fileUrl
        };
    }

    /// <summary>
    /// An explicit resolution string from the server wins. Otherwise the label is built from the
    /// size, so w = 1920 and h = 1080 give "1920*1080".
    /// </summary>
    private string ResolveResolutionLabel(int w, int h)
    {
        if (!string.IsNullOrWhiteSpace(Resolution))
        {
            return Resolution.Trim();
        }

        // If either dimension is missing, the label is empty rather than a partial size.
        if (w <= 0 || h <= 0)
        {
            return string.Empty;
        }

        // Invariant culture keeps the digits free of locale-specific formatting.
        return $"{w.ToString(CultureInfo.InvariantCulture)}*{h.ToString(CultureInfo.InvariantCulture)}";
    }

    private static IReadOnlyList<string> ResolveCategoryNames(
        List<CreatorHubCategoryDto> categories,
        string language)
    {
        // Null or empty input gives an empty array, never null.
        if (categories is not { Count: > 0 })
        {
            return Array.Empty<string>();
        }

        var list = new List<string>(categories.Count);
        foreach (var cat in categories)
        {
            // Categories whose name resolves to blank are skipped, so the result can be shorter
            // than the input.
            var resolved = cat.ResolveName(language);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                list.Add(resolved.Trim());
            }
        }

        return list;
    }

    /// <summary>
    /// Fallback order: the exact preferred language key, then "zh-cn", then the first non-blank
    /// value in dictionary enumeration order. Key matching follows the comparer of the dictionary
    /// passed in.
    /// </summary>
    internal static string ResolveTemplateFileUrl(
        IReadOnlyDictionary<string, string> files,
        string preferredLanguage)
    {
        // An empty map yields an empty URL.
        if (files.Count == 0)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(preferredLanguage))
        {
            if (files.TryGetValue(preferredLanguage.Trim(), out var exact) && !string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }
        }

        if (files.TryGetValue("zh-cn", out var zh) && !string.IsNullOrWhiteSpace(zh))
        {
            return zh;
        }

        return files.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }

    /// <summary>
    /// Returns the first candidate that is non-null and non-blank after conversion and trimming.
    /// For example, (null, 42, "abc") gives "42".
    /// </summary>
    private static string CoalesceId(params object[] candidates)
    {
        foreach (var c in candidates)
        {
            if (c == null)
            {
                continue;
            }

            var s = Convert.ToString(c)?.Trim();
            if (!string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
        }

        return string.Empty;
    }
}

/// <summary>
/// 创作者中心模板分类：对齐 WEB <c>t.name</c> / <c>t.names[lang]</c>（社区广场）
/// </summary>
internal sealed class CreatorHubCategoryDto
{
    /// <summary>
    /// Category id is kept raw and is not used by ResolveName.
    /// </summary>
    [JsonProperty("id")]
    public object IdRaw { get; set; }

    /// <summary>
    /// 单语言名称（与 WEB <c>t.name</c> 对齐）
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// 多语言字典（key 常见：zh-cn / zh-hk / zh-tw / en-us / 其它 locale）。
    /// </summary>
    [JsonProperty("names")]
    public Dictionary<string, string> Names { get; set; }

    /// <summary>
    /// 按语言回退解析：
    /// <para>1) 精确匹配语言 key（不区分大小写，如 zh-CN/zh-cn）</para>
    /// <para>2) 仅匹配基础语言段（zh-TW→zh、en-AU→en）</para>
    /// <para>3) en 时 en-us</para>
    /// <para>4) zh 时 zh-cn/zh-hk/zh-tw</para>
    /// <para>5) 否则回退单语言 Name</para>
    /// </summary>
    public string ResolveName(string language)
    {
        // The localized map is rebuilt on each call with trimmed, lower-cased keys. Blank keys and
        // values are dropped.
        if (Names is { Count: > 0 })
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Names)
            {
                if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                {
                    map[kv.Key.Trim().ToLowerInvariant()] = kv.Value.Trim();
                }
            }

            // Null language is treated as empty. An empty key never matches, so only the single
            // Name remains.
            var normalized = (language ?? string.Empty).Trim().ToLowerInvariant();
            if (TryGetLocalizedName(map, normalized, out var exact))
            {
                return exact;
            }

            // 窄 locale → 基础语言
            var dashIdx = normalized.IndexOf('-');
            // Requires dashIdx > 0, so a tag starting with "-" skips the base-language step. For
            // example, "en-au" tries "en-au", then "en", then "en-us".
            if (dashIdx > 0)
            {
                var baseLang = normalized.Substring(0, dashIdx);
                if (TryGetLocalizedName(map, baseLang, out var baseMatch))
                {
                    return baseMatch;
                }
            }

            if (normalized.StartsWith("en", StringComparison.Ordinal)
                && TryGetLocalizedName(map, "en-us", out var enMatch))
            {
                return enMatch;
            }

            // For any "zh…" tag (for example "zh-tw" with no "zh-tw" or "zh" entry), the variants
            // are tried in the order zh-cn, zh-hk, zh-tw.
            if (normalized.StartsWith("zh", StringComparison.Ordinal)
                && (TryGetLocalizedName(map, "zh-cn", out var zh1)
                    || TryGetLocalizedName(map, "zh-hk", out zh1)
                    || TryGetLocalizedName(map, "zh-tw", out zh1)))
            {
                return zh1;
            }
        }

        // Reached when Names is empty or nothing matched. Null Name becomes an empty string.
        return Name ?? string.Empty;
    }

    private static bool TryGetLocalizedName(
        IReadOnlyDictionary<string, string> map,
        string key,
        out string value)
    {
        if (!string.IsNullOrWhiteSpace(key) && map.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // On a miss the out value is set to empty rather than null.
        value = string.Empty;
        return false;
    }
}
