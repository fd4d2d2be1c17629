/*
 * Plain data holder pairing a device's maximum window count with the actual window count. Both
 * values are freely settable.
 */
namespace Brireria.Base.Overspec
{
    /// <summary>
    /// 页面窗口吞吐：设备允许的最大窗口数与实际窗口数
    /// </summary>
    public class OverSpecThroughput
    {
        public int maxWindowCount { get; set; }

        public int ActualWindowCount { get; set; }
    }
}
