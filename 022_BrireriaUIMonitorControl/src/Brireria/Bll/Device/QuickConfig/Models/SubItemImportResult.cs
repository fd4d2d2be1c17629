/*
 * Per-subitem outcome stored in ImportResult.SubItemResults, with its key, display name, success
 * flag and error text.
 */
namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 配置项中一个子项的导入结果
    /// </summary>
    public class SubItemImportResult
    {
        public string SubKey { get; set; }

        public string DisplayName { get; set; }

        public bool IsSuccess { get; set; }

        public string ErrorMessage { get; set; }
    }
}
