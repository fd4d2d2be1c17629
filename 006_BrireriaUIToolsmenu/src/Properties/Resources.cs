/*
 * Exposes localized texts as properties; nameof keeps each key equal to its property name, and
 * every read looks the key up anew through ResourceDictionaryManager.
 */
using Brireria.Base.Utils.Helper;

namespace brireria.UI.Toolsmenu.Properties
{
    /// <summary>
    /// 本程序集用到的资源键（取界面语言字典中同名的文本）
    /// </summary>
    internal static class Resources
    {
        internal static string Debug_SetSuccessTip => ResourceDictionaryManager.GetResource(nameof(Debug_SetSuccessTip));

        internal static string Debug_SetFailedTip => ResourceDictionaryManager.GetResource(nameof(Debug_SetFailedTip));

        internal static string Control_ReadErrorState => ResourceDictionaryManager.GetResource(nameof(Control_ReadErrorState));
    }
}
