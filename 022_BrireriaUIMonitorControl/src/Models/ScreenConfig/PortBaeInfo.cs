/*
 * Plain settable record for a single master or backup port, used when the redundancy layout is
 * rearranged.
 */
namespace Brireria.UI.MonitorControl.Models.ScreenConfig
{
    /// <summary>
    /// 单个网口（主口或备份口）：端口号（从 1 开始）、链路、带载百分比与选中状态，重排冗余模式时使用
    /// </summary>
    public class PortBaeInfo
    {
        public int PortInt { get; set; }

        public bool PortLink { get; set; }

        public double PortLoadPercent { get; set; }

        public bool IsSelected { get; set; }
    }
}
