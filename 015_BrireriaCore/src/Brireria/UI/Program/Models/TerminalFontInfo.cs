/*
 * Holds one font entry for binding in the UI and works out the name shown for it. Simple state
 * such as selection, recent-use order, deletability and visibility sits in properties written
 * through SetProperty. FontDisplayName is computed on every read from an explicit display name,
 * the family name and the FontFamily field. That computation uses IsNameSimilar to judge whether
 * FontFamily describes the same font as the family name, and ContainsChineseCharacters to keep CJK
 * names out of the English UI.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Linq;
using System.Windows.Markup;
using Brireria.Base.Uitls.Models;
using Brireria.Base.TrackingPoint;
using Config;
using Config.Models;
using Newtonsoft.Json;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.Program.Models
{
    public class TerminalFontInfo : ViewModelBase
    {
        /// <summary>
        /// Starts at int.MaxValue, so an entry with no recorded use sorts after any entry holding a
        /// smaller order when sorted ascending.
        /// </summary>
        private int _recentOrder = int.MaxValue;
        private string _fontFamilyName = string.Empty;
        private string _fontPath = string.Empty;
        private string _fontDisplayName = string.Empty;
        private bool _visibility = true;
        private bool _isChecked;
        private int _serialNum;
        private bool _isCanDelete;
        private bool _isRecent;
        private FontType _fontType;
        private bool _isLocalAdd;

        public bool IsLocalAdd
        {
            get => _isLocalAdd;
            set => SetProperty(ref _isLocalAdd, value);
        }



        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        public int SerialNum
        {
            get => _serialNum;
            set => SetProperty(ref _serialNum, value);
        }

        public string FontFamilyName
        {
            get => _fontFamilyName;
            set => SetProperty(ref _fontFamilyName, value);
        }

        public string FontDisplayName
        {
            // Recomputed on each read and never cached; the setter only stores the explicit name,
            // which then takes priority over everything derived below.
            get
            {
                // 如果外部已经设置了显示名称，直接返回
                if (!string.IsNullOrEmpty(_fontDisplayName))
                {
                    // 对于材质编辑里的默认字体，使用友好名称
                    if (FontFamilyName == CustomFontManager.DefaultFontName)
                    {
                        // The default-font check also runs here, so the localized label wins even
                        // when an explicit display name was assigned.
                        return CommonAppConfig.AppCurrentLanguage == LanguageType.CHINESE_SIMPLIFIED ? "默认字体" : "Default Font";
                    }

                    return _fontDisplayName;
                }

                // 否则根据当前语言设置从 FontFamily.FamilyNames 获取对应名称
                string result = _fontFamilyName; // 默认返回字体族名

                // Without a FontFamily the raw family name is returned, and the default-font label
                // is not applied on this path.
                if (FontFamily != null)
                {
                    // Any exception from the language lookup or the FamilyNames reads falls back
                    // to the plain family name in the catch below.
                    try
                    {
                        // 对于材质编辑里的默认字体，使用友好名称
                        if (FontFamilyName == CustomFontManager.DefaultFontName)
                        {
                            result = CommonAppConfig.AppCurrentLanguage == LanguageType.CHINESE_SIMPLIFIED ? "默认字体" : "Default Font";
                        }
                        else
                        {
                            // 获取当前语言对应的 XmlLanguage
                            var xmlLanguage = XmlLanguage.GetLanguage(LanguageHelper.GetIetfLanguageTag(CommonAppConfig.AppCurrentLanguage));

                            // 获取字体文件名（用于判断 FontFamily.FamilyNames 中的数据是否可靠）
                            string fontSourceName = FontFamily.Source;

                            // 判断 FontFamily.FamilyNames 中的数据是否可靠
                            // 如果字体族名和字体文件名不匹配，说明这是系统中另一个不同的字体，不应该使用其 FamilyNames 中的当前语言名称
                            bool isDataReliable = IsNameSimilar(_fontFamilyName, fontSourceName);

                            // 特殊处理：如果字体文件名是 Arial（基础 Arial 字体），而字体族名不是，说明系统中存在额外的 Arial 字体
                            if (isDataReliable && string.Equals(fontSourceName, "Arial", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(_fontFamilyName, "Arial", StringComparison.OrdinalIgnoreCase))
                            {
                                // A family name such as "Arial Narrow" passes IsNameSimilar
                                // against a Source of plain "Arial" because it contains "arial",
                                // so that pairing is forced to unreliable here.
                                isDataReliable = false;
                            }

                            // When unreliable, the name shown is every distinct, non-blank
                            // FamilyNames value joined by " / ", compared without case; if there
                            // are none, the family name stays.
                            if (!isDataReliable)
                            {
                                // 数据不可靠，列出 FamilyNames 中的全部名称
                                var names = FontFamily.FamilyNames.Values.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                                if (names.Count > 0)
                                {
                                    result = string.Join(" / ", names);
                                }
                            }
                            // 如果数据可靠，继续尝试从 FamilyNames 中获取当前语言对应的名称
                            else
                            {
                                // 尝试获取当前语言对应的名称
                                if (FontFamily.FamilyNames.TryGetValue(xmlLanguage, out string languageName))
                                {
                                    // 排除无效名称（为空、等于字体族名、等于字体文件名、非 Arial 字体却是 Arial）
                                    bool isValidName = !string.IsNullOrEmpty(languageName) &&
                                                     !string.Equals(languageName, _fontFamilyName, StringComparison.OrdinalIgnoreCase) &&
                                                     !string.Equals(languageName, fontSourceName, StringComparison.OrdinalIgnoreCase) &&
                                                     (!string.Equals(languageName, "Arial", StringComparison.OrdinalIgnoreCase) ||
                                                      string.Equals(_fontFamilyName, "Arial", StringComparison.OrdinalIgnoreCase));

                                    // A localized name that only repeats the family name or
                                    // Source, or is "Arial" for a non-Arial font, is rejected and
                                    // the family name is kept.
                                    if (isValidName)
                                    {
                                        // 当前语言为英文时，不使用包含中文字符的名称
                                        bool isEnglishNeeded = CommonAppConfig.AppCurrentLanguage == LanguageType.ENGLISH;
                                        bool isChineseName = ContainsChineseCharacters(languageName);

                                        // In English mode a name with any character in U+4E00 to
                                        // U+9FFF is dropped and the family name is shown instead;
                                        // no other language filters names this way.
                                        if (!(isEnglishNeeded && isChineseName))
                                        {
                                            // 使用当前语言对应的名称
                                            result = languageName;
                                        }
                                    }
                                }
                                else if (CommonAppConfig.AppCurrentLanguage == LanguageType.CHINESE_SIMPLIFIED && FontFamily.FamilyNames.Count > 0)
                                {
                                    // 回退到简体中文名称，优先 zh-cn，然后 zh-hans / zh-sg
                                    string fallbackChineseName = null;
                                    // Reached only when the current language has no entry and the
                                    // app is in simplified Chinese; zh-prefixed entries must pass
                                    // the same rejection rules as above, except that "Arial" is
                                    // rejected outright, and only zh-cn, zh-hans and zh-sg are
                                    // taken.
                                    foreach (var kvp in FontFamily.FamilyNames)
                                    {
                                        // Tags are lowercased so the equality checks against
                                        // zh-cn, zh-hans and zh-sg match however the tag is cased.
                                        string langTag = kvp.Key.IetfLanguageTag.ToLowerInvariant();
                                        if (langTag.StartsWith("zh", StringComparison.OrdinalIgnoreCase) &&
                                            !string.IsNullOrEmpty(kvp.Value) &&
                                            !string.Equals(kvp.Value, _fontFamilyName, StringComparison.OrdinalIgnoreCase) &&
                                            !string.Equals(kvp.Value, fontSourceName, StringComparison.OrdinalIgnoreCase) &&
                                            !string.Equals(kvp.Value, "Arial", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // 优先使用中文（zh-cn/zh-hans/zh-sg），这些是简体中文
                                            // 优先使用 zh-cn，因为这是最常见的简体中文标记
                                            if (langTag == "zh-cn" || langTag == "zh-hans" || langTag == "zh-sg")
                                            {
                                                // zh-hans and zh-sg matches overwrite each other, so
                                                // the last one seen wins unless a zh-cn entry ends
                                                // the scan.
                                                fallbackChineseName = kvp.Value;
                                                // 如果找到 zh-cn，直接使用并退出循环
                                                if (langTag == "zh-cn")
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    if (fallbackChineseName != null)
                                    {
                                        result = fallbackChineseName;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // 如果获取失败，返回字体族名
                        result = _fontFamilyName;
                    }
                }

                return result;
            }
            // Assigning null or an empty string returns the property to the derived name.
            set => SetProperty(ref _fontDisplayName, value);
        }

        /// <summary>
        /// 检查文本是否包含中文字符
        /// </summary>
        private static bool ContainsChineseCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // Tests each UTF-16 code unit against the CJK Unified Ideographs block only, so kana,
            // Hangul or extension-block characters do not count.
            foreach (char c in text)
            {
                // 中文字符的 Unicode 范围：\u4E00-\u9FFF（CJK统一表意文字）
                if (c >= 0x4E00 && c <= 0x9FFF)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsCanDelete
        {
            get => _isCanDelete;
            set => SetProperty(ref _isCanDelete, value);
        }

        public FontType FontType
        {
            get => _fontType;
            set => SetProperty(ref _fontType, value);
        }

        /// <summary>
        /// 是否为最近使用的字体
        /// </summary>
        public bool IsRecent
        {
            get => _isRecent;
            set => SetProperty(ref _isRecent, value);
        }

        /// <summary>
        /// 最近使用顺序（数字越小表示越近使用）
        /// </summary>
        public int RecentOrder
        {
            get => _recentOrder;
            set => SetProperty(ref _recentOrder, value);
        }

        /// <summary>
        /// 字体文件路径
        /// </summary>
        public string FontPath
        {
            get => _fontPath;
            set => SetProperty(ref _fontPath, value);
        }

        public bool Visibility
        {
            get => _visibility;
            set => SetProperty(ref _visibility, value);
        }


        /// <summary>
        /// A plain public field that bypasses SetProperty; FontDisplayName reads it on every access
        /// and uses only the plain family name while it is null.
        /// </summary>
        public FontFamily FontFamily;

        /// <summary>
        /// 检查两个字体名称是否相似（用于判断字体数据是否可靠）
        /// 支持部分匹配，如 "Arial" 和 "Arial Narrow" 被认为相似
        /// </summary>
        private static bool IsNameSimilar(string name1, string name2)
        {
            // Null or empty on either side is never similar, which makes FontDisplayName treat the
            // FontFamily data as unreliable.
            if (string.IsNullOrEmpty(name1) || string.IsNullOrEmpty(name2))
                return false;

            // 规范化名称：转换为小写，去除首尾空格
            string normalized1 = name1.ToLowerInvariant().Trim();
            string normalized2 = name2.ToLowerInvariant().Trim();

            // 完全匹配
            if (normalized1 == normalized2)
                return true;

            // 一个名称包含另一个（如 "Arial" 和 "Arial Narrow" 相似）
            if (normalized1.Contains(normalized2) || normalized2.Contains(normalized1))
                return true;

            // 去除括号内容和数字部分后再比较
            string baseName1 = System.Text.RegularExpressions.Regex.Replace(normalized1, @"\s*\([^)]*\)\s*|\s*\d+[,\s]*\d*\s*", "").Trim();
            // The pattern deletes parenthesized segments and runs of digits with trailing commas,
            // spaces or digits, plus surrounding spaces; e.g. "abc (x)" and "abc 2" both reduce to
            // "abc" and count as similar.
            string baseName2 = System.Text.RegularExpressions.Regex.Replace(normalized2, @"\s*\([^)]*\)\s*|\s*\d+[,\s]*\d*\s*", "").Trim();

            if (baseName1 == baseName2)
                return true;

            // 一个名称包含另一个（去除后的情况）
            if (baseName1.Contains(baseName2) || baseName2.Contains(baseName1))
                return true;

            return false;
        }
    }
}
