/*
 * Name and value pair for a screen-config drop-down; Name starts as an empty string, not null.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 配屏页下拉框的一项（冗余模式、显示控制）：显示名与取值
    /// </summary>
    public class ComboBoxReduType
    {
        public string Name { get; set; } = string.Empty;

        public int Value { get; set; }
    }
}
