/*
 * Describes one exportable item: its JSON key in the backup file, a resource key for its name, and
 * the gateway settings it groups.
 */
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 一个可导出/导入的配置项（文件中的一个 jsonKey）及其子项
    /// </summary>
    public class ConfigItemDefinition
    {
        public ConfigItemDefinition(string jsonKey, string displayNameKey, params SubItemDefinition[] subItems)
        {
            JsonKey = jsonKey;
            DisplayNameKey = displayNameKey;
            // When no subitems are passed, params supplies an empty array rather than null.
            SubItems = subItems;
        }

        public string JsonKey { get; }

        public string DisplayNameKey { get; }

        public IReadOnlyList<SubItemDefinition> SubItems { get; }

        public string DisplayName => DisplayNameKey.GetResource();
    }
}
