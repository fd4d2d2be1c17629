/*
 * Exposes localized upgrade strings; each read fetches the text from the resource dictionary,
 * using the property name as the key.
 */
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.Device.Resources
{
    /// <summary>
    /// 升级页面的文案；属性名即语言资源的 key
    /// </summary>
    public static class Upgrade
    {
        public static string Upgrade_SuccessText => ResourceDictionaryManager.GetResource(nameof(Upgrade_SuccessText));
    }
}
