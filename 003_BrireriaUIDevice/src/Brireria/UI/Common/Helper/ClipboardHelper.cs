/*
 * Wraps the WPF clipboard write so that any exception is logged and reported as false instead of
 * reaching the caller.
 */
using System.Windows;
using Brireria.Base.Log;

namespace Brireria.UI.Common.Helper
{
    /// <summary>
    /// 剪贴板
    /// </summary>
    public static class ClipboardHelper
    {
        /// <summary>
        /// 把文本放到剪贴板；剪贴板被占用等失败时返回 false
        /// </summary>
        public static bool SetTextToClipboard(string text)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging; callers learn of the failure only from
                // the return value.
                NLogHelper.LogError("复制到剪贴板失败", ex);
                return false;
            }
        }
    }
}
