using Brireria.Base.Log;

namespace Brireria.Bll.Base
{
    /// <summary>
    /// 设备报文处理的耗时日志。只有带 perfTraceId 的处理才记录（TryBegin 返回 null 表示不记录）。
    /// </summary>
    public static class DevicePerfTraceLogger
    {
        public static DevicePerfTrace TryBegin(string stage, string perfTraceId = null, DateTime? perfEnqueueUtc = null,
            string contextKey = null, string senderMac = null, string senderIP = null)
        {
            if (string.IsNullOrEmpty(perfTraceId))
            {
                return null;
            }

            var queueWaitMs = perfEnqueueUtc.HasValue ? (DateTime.UtcNow - perfEnqueueUtc.Value).TotalMilliseconds : (double?)null;
            NLogHelper.LogInfo(LogModuleType.Performance,
                $"[Perf][{stage}] 开始 traceId={perfTraceId} queueWaitMs={queueWaitMs?.ToString("F1") ?? "-"} context={contextKey} senderMac={senderMac} senderIP={senderIP}");
            return new DevicePerfTrace(stage, perfTraceId);
        }
    }
}
