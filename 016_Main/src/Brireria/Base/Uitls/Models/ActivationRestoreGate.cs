/*
 * Filters repeated restore requests: the first call in each interval is accepted, and Reset clears
 * the record so the next call is accepted at once.
 */
using System;

namespace Brireria.Base.Uitls.Models
{
    /// <summary>
    /// 任务栏恢复消息去重：一个间隔内只接受第一次恢复，Reset 后立即可再接受
    /// </summary>
    public class ActivationRestoreGate
    {
        private readonly TimeSpan _interval;
        private DateTime? _lastAcceptedUtc;

        public ActivationRestoreGate(TimeSpan interval)
        {
            _interval = interval;
        }

        /// <summary>
        /// 距上次接受不足间隔时返回 false；否则记下本次时间并返回 true
        /// </summary>
        public bool TryAccept(DateTime nowUtc)
        {
            // Rejected calls are not recorded. With a 500 ms interval, calls at 0, 300 and 600 ms
            // are accepted, rejected and accepted.
            if (_lastAcceptedUtc.HasValue && nowUtc - _lastAcceptedUtc.Value < _interval)
            {
                return false;
            }

            _lastAcceptedUtc = nowUtc;
            return true;
        }

        public void Reset()
        {
            _lastAcceptedUtc = null;
        }
    }
}
