/*
 * Outcome of importing one config item, either returned by a handler or built by
 * QuickConfigService on failure.
 */
namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 一个配置项的导入结果；RequiresCompleteAction 为 true 时，用户点“完成”后还需用 CompleteActionData 做收尾
    /// </summary>
    public class ImportResult
    {
        public string JsonKey { get; set; }

        public bool IsSuccess { get; set; }

        public List<SubItemImportResult> SubItemResults { get; set; } = new List<SubItemImportResult>();

        public bool RequiresCompleteAction { get; set; }

        /// <summary>
        /// For the screen topology item this holds a CompleteTopologyData.
        /// </summary>
        public object CompleteActionData { get; set; }
    }
}
