using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Nova.GrabText
{
    /// <summary>
    /// grabtext 命令行与 start 命令的构造。
    /// </summary>
    public sealed partial class GrabTextCaptureService
    {
        /// <summary>
        /// 进程参数：--json-events 使 stdout 输出 NDJSON 事件;超时、分页上限、日志目录、自动建目录与每个字体文件(--font-file)。
        /// 任务本身经 stdin 的 start 命令下发。
        /// </summary>
        private static string BuildCommandLine(GrabTextRequest request)
        {
            var sb = new StringBuilder("--json-events");
            sb.Append(" --task-timeout ").Append(request.PerTaskTimeoutMs);
            // 0 means no overall limit, so the flag is left out.
            if (request.OverallTimeoutMs > 0)
                sb.Append(" --overall-timeout ").Append(request.OverallTimeoutMs);
            sb.Append(" --max-pages ").Append(request.MaxPages);
            if (!string.IsNullOrWhiteSpace(request.LogPath))
                sb.Append(" --log-path ").Append(Quote(request.LogPath!));
            if (request.EnsureOutputDirectory)
                sb.Append(" --ensure-output-dir");
            foreach (var font in request.FontFiles)
                sb.Append(" --font-file ").Append(Quote(font));
            return sb.ToString();
        }

        /// <summary>
        /// 一行 start 命令 JSON;TaskId 为空的任务不带 taskId,由 grabtext 分配 task_N。
        /// </summary>
        private static string BuildStartEcho(IReadOnlyList<GrabTextTask> tasks, int parallel)
        {
            var command = new StartCommand
            {
                Parallel = parallel,
                Tasks = tasks.Select(t => new StartTaskItem
                {
                    TaskId = string.IsNullOrEmpty(t.TaskId) ? null : t.TaskId,
                    DefaultContent = t.ContentJson,
                    Output = t.OutputPath,
                }).ToList(),
            };
            return JsonSerializer.Serialize(command);
        }

        /// <summary>
        /// Windows 命令行引号规则：引号前的反斜杠加倍，引号转义，结尾的反斜杠加倍后再闭合。
        /// </summary>
        private static string Quote(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1).Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes).Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }
    }
}
