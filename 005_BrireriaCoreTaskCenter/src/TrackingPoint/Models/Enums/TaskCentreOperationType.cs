/*
 * Task center interactions to track: opening the view, clicking its button, and switching among
 * the all, running, failed and completed tabs. Also the cancel-all, retry-all and delete actions,
 * each bulk action named after the tab it was clicked on.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：任务中心操作
    /// </summary>
    public enum TaskCentreOperationType
    {
        TaskCentreView,
        TaskCentreButtonClick,
        TaskCentreTabAllButtonClick,
        TaskCentreTabRunningButtonClick,
        TaskCentreTabFailButtonClick,
        TaskCentreTabCompleteButtonClick,
        TaskCentreCancelAllAllTabButtonClick,
        TaskCentreCancelAllRunningTabButtonClick,
        TaskCentreRetryAllAllTabButtonClick,
        TaskCentreRetryAllFailTabButtonClick,
        TaskCentreDeleteAllAllTabButtonClick,
        TaskCentreDeleteAllFailTabButtonClick,
        TaskCentreDeleteAllCompleteTabButtonClick,
        TaskCentreDeleteSingleButtonClick
    }
}
