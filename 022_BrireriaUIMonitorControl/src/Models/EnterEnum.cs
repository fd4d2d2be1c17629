namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 设置页之间跳转的目标页
    /// </summary>
    public enum EnterEnum
    {
        /// <summary>
        /// 电源管理页
        /// </summary>
        Power,
    }
}
