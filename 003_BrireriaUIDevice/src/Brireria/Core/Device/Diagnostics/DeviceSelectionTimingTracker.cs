/*
 * Keeps one process-wide record of the last device serial whose right page was reported ready, and
 * turns the first readiness after a switch into a formatted log line. MarkRightPageReady compares
 * and updates that serial under a lock, then builds the TimingLog outside the lock.
 */
namespace Brireria.Core.Device.Diagnostics
{
    /// <summary>
    /// 设备选中耗时：记录某台设备的右侧页面第一次就绪的时间。
    /// 同一台设备连续就绪只记第一次；换到另一台设备后重新计。
    /// </summary>
    public sealed class DeviceSelectionTimingTracker
    {
        private readonly object _lock = new object();
        private string _lastSn;

        public static DeviceSelectionTimingTracker Instance { get; } = new DeviceSelectionTimingTracker();

        private DeviceSelectionTimingTracker()
        {
        }

        /// <summary>
        /// 右侧页面就绪；是换到该设备后的第一次就绪时返回日志，否则返回 null
        /// </summary>
        public TimingLog MarkRightPageReady(string sn, string pageTypeName, DateTime utcNow)
        {
            lock (_lock)
            {
                // Null or empty serials are ignored and leave the stored serial unchanged. A
                // repeat of the same serial returns null, so the sequence A, A, B, A gives logs
                // for the first A, for B and for the last A.
                if (string.IsNullOrEmpty(sn) || string.Equals(_lastSn, sn, StringComparison.Ordinal))
                {
                    return null;
                }

                _lastSn = sn;
            }

            return new TimingLog(sn, pageTypeName, utcNow);
        }

        public sealed class TimingLog
        {
            private readonly string _message;

            public TimingLog(string sn, string pageTypeName, DateTime readyUtc)
            {
                // Only hours, minutes, seconds and milliseconds are formatted, so the date is not
                // part of the message.
                _message = $"[DeviceSelectTiming] sn={sn} rightPageReady page={pageTypeName} at={readyUtc:HH:mm:ss.fff}";
            }

            public string ToMessage() => _message;
        }
    }
}
