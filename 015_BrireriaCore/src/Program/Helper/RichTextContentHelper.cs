/*
 * Looks up font files for the families used in rich text content. It returns a family only if a
 * file for it exists on this machine.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Program.Models;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 多行文本内容的字体查询。
/// </summary>
public static class RichTextContentHelper
{
    /// <summary>
    /// 文本属性里用到的字体（去重，不区分大小写），只返回本机能找到字体文件的；
    /// 先查默认字体列表，再查字体管理器。
    /// </summary>
    public static List<TerminalFontInfo> GetAllExistFontPath(RichTextContent content)
    {
        var result = new List<TerminalFontInfo>();
        if (content?.TextAttributes == null)
        {
            return result;
        }
        // Flattens every attribute's Family list, drops blank names and removes duplicates
        // ignoring case, keeping the first spelling met.
        var families = content.TextAttributes
            .Where(ta => ta?.TextInfo?.Font?.Family != null)
            .SelectMany(ta => ta.TextInfo.Font.Family)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var family in families)
        {
            // This match uses exact, case-sensitive equality, unlike the de-duplication above, so
            // "arial" can miss a default entry named "Arial" and fall through to GetFontPath.
            var path = CustomFontManager.Instance.DefaultFontInfoList.FirstOrDefault(x => x.FontFamilyName == family)?.FontPath;
            if (string.IsNullOrEmpty(path))
            {
                path = CustomFontManager.Instance.GetFontPath(family);
            }
            // A path from either source is kept only if the file exists; families with no file are
            // left out silently.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                result.Add(new TerminalFontInfo { FontFamilyName = family, FontPath = path });
            }
        }
        return result;
    }
}
