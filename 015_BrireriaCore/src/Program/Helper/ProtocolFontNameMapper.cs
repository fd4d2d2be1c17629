/*
 * Keeps one process-wide map, which ignores case, from the font family names used in WPF bindings
 * to the names written into the protocol, and reads family text back through it. Remember fills
 * the map. ToProtocolName drops everything up to the last '#', trims the rest and swaps in a
 * remembered name. RestoreProtocolText does the same for each comma-separated entry. A name that
 * was never remembered comes back unchanged.
 */
using System.Collections.Concurrent;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// WPF 绑定用的字体族名与协议（保存/下发）字体名之间的映射。
/// 字体工厂按文件绑定成功后调用 Remember；转换协议时用 ToProtocolName / RestoreProtocolText 还原。
/// </summary>
public static class ProtocolFontNameMapper
{
    /// <summary>
    /// A concurrent map, so Remember and the lookups may run on different threads;
    /// OrdinalIgnoreCase makes "Arial" and "ARIAL" the same key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _wpfToProtocol = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 记录 WPF 名对应的协议名；空名或两者相同则不记录。
    /// </summary>
    public static void Remember(string wpfName, string protocolName)
    {
        if (string.IsNullOrWhiteSpace(wpfName) || string.IsNullOrWhiteSpace(protocolName)
            || string.Equals(wpfName, protocolName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The key is trimmed to match the trimmed lookup name in ToProtocolName; remembering the
        // same WPF name again overwrites the earlier protocol name.
        _wpfToProtocol[wpfName.Trim()] = protocolName;
    }

    /// <summary>
    /// 单个字体族名转协议名。"file:///C:/f/#Name" 取 # 之后的族名；未记录的名字原样返回。
    /// </summary>
    public static string ToProtocolName(string fontFamilyText)
    {
        if (string.IsNullOrWhiteSpace(fontFamilyText))
        {
            return fontFamilyText;
        }
        string name = fontFamilyText;
        int hash = name.LastIndexOf('#');
        if (hash >= 0)
        {
            name = name.Substring(hash + 1);
        }
        name = name.Trim();
        return _wpfToProtocol.TryGetValue(name, out var protocolName) ? protocolName : name;
    }

    /// <summary>
    /// FontFamily.Source 形式的文本（可为逗号分隔的后备列表）逐项还原为协议名，再以 ", " 连接。
    /// </summary>
    public static string RestoreProtocolText(string fontFamilyText)
    {
        if (string.IsNullOrWhiteSpace(fontFamilyText))
        {
            return fontFamilyText;
        }
        // For "A, B" the parts "A" and " B" are each trimmed and looked up, then rejoined as "A,
        // B"; an empty part, as in "A,,B", stays empty and gives "A, , B".
        return string.Join(", ", fontFamilyText.Split(',').Select(ToProtocolName));
    }
}
