/*
 * Writes the third kind of analysis record as an info log line prefixed with [Analyst3]; the
 * returned task is already complete.
 */
using Brireria.Base.Log;

namespace Brireria.Bll.Terminal
{
    /// <summary>
    /// 本机终端（上位机）一侧的分析记录：把导出等操作的摘要写入分析日志。
    /// </summary>
    public class LocalTerminals
    {
        /// <summary>第三类分析记录：操作的摘要文本。</summary>
        public Task SendAnalystNotify3(string text)
        {
            NLogHelper.LogInfo(LogModuleType.Program, "[Analyst3] " + text);
            return Task.CompletedTask;
        }
    }
}
