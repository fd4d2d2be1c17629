/*
 * Adapts the CustomFontManager singleton to IAiBeautifyFontRegistrar. It offers lookup by name,
 * registration of a font file that returns its family name, and registration of a file under a
 * page's family name. The last two methods differ only in the boolean passed to RegisterNamedFont:
 * false for an alias, true to add the font to the list.
 */
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.Program.Helper;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// AI 美化字体注册：基于 <see cref="CustomFontManager"/>，下载的字体加入编辑器字体列表并可用于协议下发。
    /// </summary>
    public sealed class AiBeautifyFontRegistrar : IAiBeautifyFontRegistrar
    {
        /// <summary>按名字（不区分大小写）查本机已注册 / 已加入 / 已安装字体；只有带文件路径的才算可用。</summary>
        public bool TryGetExistingFont(string family, out string fontPath)
        {
            fontPath = null;
            // A font found by name but without a file path counts as missing, and fontPath stays
            // null.
            if (!CustomFontManager.Instance.TryFindFontByName(family, out _, out var path) || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            fontPath = path;
            return true;
        }

        /// <summary>注册字体文件并加入字体列表；返回文件内的实际族名，无法解析时为 null。</summary>
        public string RegisterFontFile(string fontPath)
        {
            return CustomFontManager.Instance.RegisterLocalFontFile(fontPath, true);
        }

        /// <summary>页面使用的族名与文件族名不同：以页面族名再注册同一文件（不重复进列表）。</summary>
        public void RegisterFamilyAlias(string family, string fontPath, string fileFamilyName)
        {
            CustomFontManager.Instance.RegisterNamedFont(family, fontPath, false);
        }

        /// <summary>页面目录下已有字体文件但未登记：按页面族名注册并加入字体列表。</summary>
        public void EnsureFamilyListed(string family, string fontPath)
        {
            CustomFontManager.Instance.RegisterNamedFont(family, fontPath, true);
        }
    }
}
