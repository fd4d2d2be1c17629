using System.Diagnostics;
using Brireria.Base.Log;

namespace Brireria.Bll.Base
{
    /// <summary>
    /// 一次设备报文处理的耗时记录
    /// </summary>
    public sealed class DevicePerfTrace
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        internal DevicePerfTrace(string stage, string traceId)
        {
            Stage = stage;
            TraceId = traceId;
        }

        public string Stage { get; }

        public string TraceId { get; }

        /// <summary>
        /// 记录结束，返回处理耗时
        /// </summary>
        public TimeSpan Complete(string status, string resultReason = null)
        {
            _stopwatch.Stop();
            NLogHelper.LogInfo(LogModuleType.Performance,
                $"[Perf][{Stage}] 结束 traceId={TraceId} status={status} reason={resultReason} elapsedMs={_stopwatch.Elapsed.TotalMilliseconds:F1}");
            return _stopwatch.Elapsed;
        }
    }
}
