/*
 * Status of a monitored item, with separate values for exceeding the upper limit and falling below
 * the lower limit besides a plain error.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 监控项状态：正常、警告、错误、超过上限、低于下限
    /// </summary>
    public enum StateEnum
    {
        Normal,
        Warn,
        Error,
        HightError,
        LowerError,
    }
}
