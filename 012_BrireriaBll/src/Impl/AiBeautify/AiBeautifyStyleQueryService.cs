/*
 * Reads the remote catalogue of beautify presets once, splits it into styles and compositions, and
 * keeps both lists in memory until ClearCache is called. GetAsync serves the cached pair when both
 * lists are present; otherwise it calls the fetch delegate, turns each item into a DTO with a
 * localized display name from ResolveDisplayName, and stores the result. A failed fetch returns
 * two empty lists with the error and leaves the cache empty. Display names are looked up for the
 * current cloud language first, then zh-cn, then en-us, and fall back to the item's Id.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using LanguageHelper = Brireria.Base.Utils.Helper.LanguageHelper;

namespace Brireria.Bll.Impl.AiBeautify;

/// <summary>
/// 风格/排版目录与内存缓存；显示名优先当前语言，回退中英。
/// </summary>
public sealed class AiBeautifyStyleQueryService : IAiBeautifyStyleQueryService
{
    /// <summary>
    /// Item types are compared case-insensitively against these two constants, and items matching
    /// neither are dropped.
    /// </summary>
    private const string StyleType = "style";
    private const string CompositionType = "composition";
    private const string FallbackLanguageZhCn = "zh-cn";
    private const string FallbackLanguageEnUs = "en-us";

    private readonly Func<CancellationToken, Task<(IReadOnlyList<AiCommonBeautifyStyleItem> Data, AiCommonErrorDto? Error)>> _fetchStyles;

    /// <summary>
    /// These two fields are set and cleared together under _gate, and the cache counts as filled
    /// only when both are non-null.
    /// </summary>
    private IReadOnlyList<AiBeautifyStyleDto>? _styles;
    private IReadOnlyList<AiBeautifyStyleDto>? _comps;
    private readonly object _gate = new();

    /// <summary>
    /// 便于单测注入 <see cref="AiCommonGateway.GetBeautifyStylesAsync"/> 的替代实现。
    /// </summary>
    public AiBeautifyStyleQueryService(
        Func<CancellationToken, Task<(IReadOnlyList<AiCommonBeautifyStyleItem> Data, AiCommonErrorDto? Error)>> fetchStyles)
    {
        _fetchStyles = fetchStyles ?? throw new ArgumentNullException(nameof(fetchStyles));
    }

    /// <summary>
    /// 生产用：通过 <see cref="AiCommonGateway"/> 拉取清单。
    /// </summary>
    public AiBeautifyStyleQueryService(AiCommonGateway gateway)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        _fetchStyles = gateway.GetBeautifyStylesAsync;
    }

    /// <summary>清除缓存（语言切换时可调用）。</summary>
    public void ClearCache()
    {
        // After this, the next GetAsync fetches again and resolves display names with the language
        // current at that time.
        lock (_gate!)
        {
            _styles = null;
            _comps = null;
        }
    }

    /// <summary>从缓存（如有）或远端拉取清单。</summary>
    public async Task<(IReadOnlyList<AiBeautifyStyleDto> Styles, IReadOnlyList<AiBeautifyStyleDto> Compositions, AiCommonErrorDto? Error)> GetAsync(
        CancellationToken cancellationToken = default)
    {
        lock (_gate!)
        {
            if (_styles != null && _comps != null)
                return (_styles, _comps, null);
        }

        // The lock is released before this await, so concurrent callers that miss the cache can
        // each fetch, and whichever stores last is what stays cached.
        var (data, err) = await _fetchStyles(cancellationToken).ConfigureAwait(false);
        // Errors are not cached, so the next call tries the fetch again.
        if (err != null)
        {
            NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】StyleQuery failed code={err.Code}");
            return (Array.Empty<AiBeautifyStyleDto>(), Array.Empty<AiBeautifyStyleDto>(), err);
        }

        var styles = new List<AiBeautifyStyleDto>();
        var comps = new List<AiBeautifyStyleDto>();
        foreach (var r in data)
        {
            // Items with a blank Id are skipped entirely.
            if (string.IsNullOrWhiteSpace(r.Id))
                continue;
            var dto = new AiBeautifyStyleDto
            {
                Id = r.Id,
                IconUrl = r.Icon,
                DisplayName = ResolveDisplayName(r.Names, r.Id)
            };
            if (string.Equals(r.Type, CompositionType, StringComparison.OrdinalIgnoreCase))
                comps.Add(dto);
            else if (string.Equals(r.Type, StyleType, StringComparison.OrdinalIgnoreCase))
                styles.Add(dto);
        }

        // An empty result is stored as well, so an empty catalogue stays cached until ClearCache.
        lock (_gate!)
        {
            _styles = styles;
            _comps = comps;
        }

        return (styles, comps, null);
    }

    /// <summary>
    /// 显示名：优先当前语言，其次回退语言，再 <see cref="AiCommonBeautifyStyleItem.Id"/>。
    /// </summary>
    private static string ResolveDisplayName(IReadOnlyDictionary<string, string> names, string id)
    {
        if (names == null || names.Count == 0)
        {
            return id;
        }

        // Example: with current tag "ja-jp" and names {"EN-US": "Warm"}, "ja-jp" and "zh-cn" both
        // miss, and "en-us" is found by the case-insensitive scan, so the result is "Warm"; with
        // no match at all, the id is returned.
        var preferred = LanguageHelper.GetCurrentCloudLanguageTag();
        var tryKeys = new[] { preferred, FallbackLanguageZhCn, FallbackLanguageEnUs };
        foreach (var key in tryKeys)
        {
            if (TryGetLocalizedName(names, key, out var hit))
            {
                return hit;
            }
        }

        return id;
    }

    private static bool TryGetLocalizedName(IReadOnlyDictionary<string, string> names, string key, out string name)
    {
        name = string.Empty;
        // A blank current-language tag is skipped here, so the lookup goes straight to the fixed
        // fallbacks.
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // The exact lookup uses the dictionary's own comparer, and the scan below catches keys
        // that differ only in case. A blank value counts as missing, so the caller moves on to the
        // next key.
        if (names.TryGetValue(key, out var exact) && !string.IsNullOrWhiteSpace(exact))
        {
            name = exact;
            return true;
        }

        foreach (var kv in names)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(kv.Value))
                {
                    name = kv.Value;
                    return true;
                }
            }
        }

        return false;
    }
}
