namespace Brireria.Base.TrackingPoint.Models.Properties
{
    /// <summary>
    /// 任务中心埋点属性（操作类型之外没有字段）
    /// </summary>
    public class TaskCentreProperties : BaseTrackingProperties
    {
    }
}
