/*
 * Ends every running process whose name equals processName, leaving the calling process alone
 * unless killCurrent is true; a failure on one process is logged and the loop goes on.
 */
using System.Diagnostics;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

public static class ProcessHelper
{
    /// <summary>
    /// 干掉所有已知快速播放的进程名
    /// </summary>
    public static void KillAllProcess(string processName = "ViPlex Express", bool killCurrent = false)
    {
        var currentId = Environment.ProcessId;
        // ProcessName carries no .exe suffix, and == compares case-sensitively.
        var all = Process.GetProcesses()?.Where(x => x.ProcessName == processName);
        if (all == null) return;
        foreach (var process in all)
        {
            try
            {
                if (!killCurrent && process.Id == currentId) continue;
                process.Kill();
            }
            catch (Exception e)
            {
                NLogHelper.LogError("关闭进程失败", e);
            }
        }
    }
}
