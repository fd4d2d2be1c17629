/*
 * Computes per-port load for demo devices from scan board sizes alone. Boards are grouped by port
 * index, and their pixel areas are summed and divided by one fixed per-port limit.
 * HasAnyPortOverload then reports whether any port's rate exceeds 1.
 */
using Brireria.Core.Device.Control.ScreenConfig.Model;

namespace Brireria.UI.MonitorControl.Models.ScreenConfig
{
    /// <summary>
    /// 演示设备（虚拟设备）不连真实控制器，网口带载在本地按箱体面积计算：每个网口的像素总数除以固定的单口上限
    /// </summary>
    public static class DemoPortLoadCalculator
    {
        /// <summary>
        /// 单网口带载上限（像素），即 65 万
        /// </summary>
        public const int PortMaxLoad = 650000;

        /// <summary>
        /// 每个网口一项（按网口号排序），LoadRate 为该口像素数 / PortMaxLoad
        /// </summary>
        public static List<PortLoadInfo> CalculateFromScanInfos(IEnumerable<ScanBoardInfo> scanInfos)
        {
            // A null input gives an empty list, and boards with a negative port index are skipped.
            // Each area is multiplied as a long. Example: two 512×512 boards on port 0 give 524288
            // pixels, and 524288 / 650000 gives a rate of about 0.81.
            return (scanInfos ?? Enumerable.Empty<ScanBoardInfo>())
                .Where(s => s.PortIndex >= 0)
                .GroupBy(s => s.PortIndex)
                .OrderBy(g => g.Key)
                .Select(g => new PortLoadInfo
                {
                    PortIndex = g.Key,
                    PortMaxLoad = PortMaxLoad,
                    LoadRate = (float)(g.Sum(s => (long)s.Width * s.Height) / (double)PortMaxLoad)
                })
                .ToList();
        }

        /// <summary>
        /// 是否有网口超出上限
        /// </summary>
        public static bool HasAnyPortOverload(IEnumerable<ScanBoardInfo> scanInfos)
        {
            // The test is strictly greater than 1, so a port carrying exactly 650000 pixels does
            // not count as overloaded.
            return CalculateFromScanInfos(scanInfos).Any(p => p.LoadRate > 1f);
        }
    }
}
