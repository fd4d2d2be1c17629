/*
 * One gateway setting inside a config item, identified by SubKey and addressed by Path; the
 * display-name key is optional.
 */
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 配置项的一个子项：设备网关上的一项设置（GET 读出，PUT 写回）
    /// </summary>
    public class SubItemDefinition
    {
        public SubItemDefinition(string subKey, string path, string displayNameKey = null)
        {
            SubKey = subKey;
            Path = path;
            // May be null; DisplayName is then null too, and ImportableItem shows SubKey instead.
            DisplayNameKey = displayNameKey;
        }

        public string SubKey { get; }

        public string Path { get; }

        public string DisplayNameKey { get; }

        /// <summary>
        /// 没有语言资源时为 null
        /// </summary>
        public string DisplayName => DisplayNameKey?.GetResource();
    }
}
