/*
 * Runs grabtext as a child process and turns its newline-delimited JSON event stream into one
 * GrabTextResult. CaptureAsync validates the request, starts the process with redirected streams
 * and writes a single start command line to stdin. From then on the stdout handler folds events
 * into shared state: a case-insensitive run-wide output list and one TaskResultBuilder per request
 * task. The process exit, a short extra wait for the allFinished event and the counters that event
 * carries decide the final status. Cancellation writes a cancel line to the still-open stdin and
 * kills the process tree if it outlives GraceMs. Failure paths return a Faulted result through
 * Fail instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Nova.GrabText
{
    /// <summary>
    /// grabtext CLI 兼容调用服务(新接口)。
    /// 工作进程流程：
    ///   1) 写一行 {"cmd":"start","parallel":N,"tasks":[{taskId,defaultContent,output},...]}
    ///   2) 监听 stdout 的 NDJSON 事件：ready -&gt; taskStarted -&gt; progress -&gt; taskFinished -&gt; allFinished;
    ///   3) 用户取消时向 stdin 写 {"cmd":"cancel"} 等待大约 8 秒优雅退出后再 Kill；
    ///   4) 返回结构化结果。
    /// </summary>
    public sealed partial class GrabTextCaptureService : IGrabTextCaptureService
    {
        /// <summary>
        /// Milliseconds between writing the cancel line and killing the process tree if it is still
        /// running.
        /// </summary>
        private const int GraceMs = 8000;

        /// <summary>
        /// Case-insensitive matching lets event keys such as "TaskId" or "taskid" still bind to the
        /// JsonPropertyName names declared on RawEvent.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            // 内部 DTO 已各自显式声明属性名,这里不自动命名
            PropertyNameCaseInsensitive = true,
        };

        public async Task<GrabTextResult> CaptureAsync(
            GrabTextRequest request,
            IProgress<GrabTextProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Started before validation, so Elapsed on every result covers the whole call, early
            // failures included.
            var stopwatch = Stopwatch.StartNew();

            // ---- 参数校验 ----
            string? validationError = Validate(request);
            // Validation failures return before any process is created, with ExitCode left at 0.
            if (validationError != null)
                return Fail(GrabTextRunStatus.Faulted, validationError, stopwatch.Elapsed);

            // ---- 构造 argv(命令行)----
            string argv = BuildCommandLine(request);
            Report(progress, GrabTextPhase.Log, $"[exec] {request.ExePath} {argv}");

            // ---- 启动进程 ----
            var startInfo = new ProcessStartInfo
            {
                FileName = request.ExePath,
                Arguments = argv,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = string.IsNullOrWhiteSpace(request.WorkingDirectory)
                                   ? Path.GetDirectoryName(request.ExePath) ?? string.Empty
                                   : request.WorkingDirectory!,
            };

            // EnableRaisingEvents is what makes the Exited handler below fire; the process object
            // is disposed when the method returns.
            using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

            // 状态聚合
            var outputs = new List<string>();
            // Guards outputs and outputSet together, so each path appears once in the list, in
            // first-seen order. Paths that differ only in letter case count as the same path.
            var outputLock = new object();
            var outputSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed by task id and filled from the request before the process starts, so that
            // events can be matched to their tasks.
            var builders = new Dictionary<string, TaskResultBuilder>();

            // Completed by the allFinished event. Continuations run asynchronously, so the
            // awaiting code does not run on the stdout reader thread inside TrySetResult.
            var protocolFinished = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool gotAllFinished = false;
            int protocolExitCode = 0, protocolSucceeded = 0, protocolFailed = 0;

            // Records a path in the run-wide list and, when the task id has a builder, in that
            // task's list as well. Empty paths are dropped, so a progress event without a path
            // adds nothing.
            void AddOutput(string path, string? taskId)
            {
                if (string.IsNullOrEmpty(path)) return;
                lock (outputLock)
                {
                    if (outputSet.Add(path))
                        outputs.Add(path);
                }
                if (taskId != null && builders.TryGetValue(taskId, out var b))
                    b.AddOutput(path);
            }

            // ---- 退出回调(在取消流程之前就注册,避免错过退出)----
            var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Reading ExitCode can throw once the process object is unusable; the fallback of -1
            // still lets the await on exited complete.
            process.Exited += (_, _) =>
            {
                try { exited.TrySetResult(process.ExitCode); }
                catch { exited.TrySetResult(-1); }
            };

            // Any exception not handled inside, for example from building the command line or the
            // start JSON, ends as a Faulted result.
            try
            {
                // ---- 处理 stdout/stderr 事件 ----
                process.OutputDataReceived += (_, e) =>
                {
                    // Whitespace-only lines are ignored, and so is the null Data sent when stdout
                    // closes.
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    RawEvent? evt = null;
                    // Lines that are not valid JSON leave evt as null and are reported as plain
                    // log lines.
                    try { evt = JsonSerializer.Deserialize<RawEvent>(e.Data!, s_jsonOptions); }
                    catch (JsonException) { /* 当作普通日志行传递 */ }

                    // Valid JSON that has no event field is also treated as a log line.
                    if (evt == null || string.IsNullOrEmpty(evt.Event))
                    {
                        Report(progress, GrabTextPhase.Log, e.Data);
                        return;
                    }

                    switch (evt.Event)
                    {
                        case "ready":
                            Report(progress, GrabTextPhase.Ready, e.Data,
                                message: $"protocol=v{evt.Protocol} pid={evt.Pid} taskCount={evt.TaskCount}");
                            break;

                        case "taskStarted":
                            Report(progress, GrabTextPhase.TaskStarted, e.Data, taskId: evt.TaskId);
                            break;

                        case "progress":
                            // Only pages reported as successful add to the outputs. Failed pages
                            // are still reported, with the error as the message.
                            if (evt.Success)
                                AddOutput(evt.Path ?? string.Empty, evt.TaskId);
                            Report(progress, GrabTextPhase.PageProgress, e.Data,
                                taskId: evt.TaskId,
                                page: evt.Page,
                                total: evt.Total,
                                success: evt.Success,
                                outputPath: evt.Path,
                                message: evt.Error);
                            break;

                        case "taskFinished":
                            // A taskId that has no builder marks no task as finished, but its
                            // outputs still join the run-wide list.
                            if (evt.TaskId != null && builders.TryGetValue(evt.TaskId, out var tb))
                                tb.MarkFinished(evt.Success, evt.Error);
                            if (evt.Outputs != null)
                                foreach (var p in evt.Outputs) AddOutput(p, evt.TaskId);
                            Report(progress, GrabTextPhase.TaskFinished, e.Data,
                                taskId: evt.TaskId,
                                success: evt.Success,
                                message: evt.Error);
                            break;

                        case "allFinished":
                            // These captured values become the result fields. Completing
                            // protocolFinished lets the post-exit wait stop early once this line
                            // has been handled.
                            gotAllFinished = true;
                            protocolExitCode = evt.ExitCode;
                            protocolSucceeded = evt.Succeeded;
                            protocolFailed = evt.Failed;
                            protocolFinished.TrySetResult(evt.ExitCode);
                            // Success is true only when the event reports zero failures.
                            Report(progress, GrabTextPhase.AllFinished, e.Data,
                                success: evt.Failed == 0,
                                message: $"exitCode={evt.ExitCode} succeeded={evt.Succeeded} failed={evt.Failed}");
                            break;

                        default:
                            Report(progress, GrabTextPhase.Log, e.Data);
                            break;
                    }
                };

                // stderr is never parsed; each non-blank line is forwarded as a log line with a
                // [stderr] prefix.
                process.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                        Report(progress, GrabTextPhase.Log, "[stderr] " + e.Data);
                };

                // 构建 task builder
                foreach (var t in request.Tasks)
                {
                    // A task without an id gets task_ plus the number of builders made so far. For
                    // example, tasks [A, null, null] get the keys A, task_1 and task_2.
                    var key = t.TaskId ?? $"task_{builders.Count}";
                    // A repeated id, compared case-sensitively, fails the run before the process
                    // starts.
                    if (builders.ContainsKey(key))
                        return Fail(GrabTextRunStatus.Faulted, $"TaskId 重复: {key}", stopwatch.Elapsed);
                    builders[key] = new TaskResultBuilder(key);
                }

                // ---- 启动 ----
                try
                {
                    // Start returning false also ends the run here, before any stream reading
                    // begins.
                    if (!process.Start())
                        return Fail(GrabTextRunStatus.Faulted, "grabtext.exe 启动失败(进程对象为空)", stopwatch.Elapsed);
                }
                catch (Exception ex)
                {
                    return Fail(GrabTextRunStatus.Faulted, "grabtext.exe 启动失败: " + ex.Message, stopwatch.Elapsed);
                }

                // Line reading begins only after Start, and after both handlers are attached.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // ---- 取消流程 ----
                void OnCancel()
                {
                    try
                    {
                        // Only a running process is told to cancel. Write failures are swallowed
                        // because stdin may already be closed.
                        if (!process.HasExited)
                        {
                            Report(progress, GrabTextPhase.Log, "[cancel] 发送 {\"cmd\":\"cancel\"}，等待优雅退出...");
                            process.StandardInput.WriteLine("{\"cmd\":\"cancel\"}");
                            process.StandardInput.Flush();
                        }
                    }
                    catch { /* 进程可能已退出或 stdin 已关闭 */ }

                    // 保持 8 秒宽限期 -> 强制 Kill
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // This timer is not awaited by the caller. After GraceMs, a process
                            // that is still running is killed along with its child processes; any
                            // exception, for example from a disposed process, is swallowed.
                            await Task.Delay(GraceMs).ConfigureAwait(false);
                            if (!process.HasExited)
                            {
                                Report(progress, GrabTextPhase.Log, "[cancel] 超过宽限期，强制结束 grabtext 进程");
                                process.Kill(true);
                            }
                        }
                        catch { }
                    });
                }

                // Disposing the registration when the method returns stops later cancellation from
                // acting on this run.
                using var stopRegistration = cancellationToken.Register(OnCancel);

                // === 只发一行 start 命令(不关闭 stdin,便于后续 cancel) ===
                var startCmdJson = BuildStartEcho(request.Tasks, request.Parallel);
                try
                {
                    // stdin stays open after this single line so that OnCancel can still write the
                    // cancel command.
                    process.StandardInput.WriteLine(startCmdJson);
                    process.StandardInput.Flush();
                }
                catch (Exception ex)
                {
                    // 进程可能已在接收任务前退出
                    string startupError = await BuildStartupFailureAsync(process, request.LogPath, ex).ConfigureAwait(false);
                    // TryExitCode gives the real exit code if the process has already ended,
                    // otherwise 0.
                    return Fail(GrabTextRunStatus.Faulted, startupError, stopwatch.Elapsed, TryExitCode(process));
                }

                // ---- 等待进程退出 ----
                try
                {
                    // The exit code from the Exited event appears only in the message for the case
                    // where allFinished never arrived. When allFinished was received, it supplies
                    // the result's ExitCode instead.
                    var exitCode = await exited.Task.ConfigureAwait(false);
                    // Also waits until the redirected stdout/stderr streams have been fully read.
                    await process.WaitForExitAsync().ConfigureAwait(false);
                    // The exit event can come before the last stdout lines are handled, so
                    // allFinished gets up to 2 s more to arrive.
                    await Task.WhenAny(protocolFinished.Task, Task.Delay(2000)).ConfigureAwait(false);

                    // ---- 汇总 ----
                    var taskResults = new List<GrabTextTaskResult>();
                    // One result per request task; a task that never received taskFinished reports
                    // Success as false.
                    foreach (var id in builders.Keys)
                        taskResults.Add(builders[id].ToResult());

                    var successCount = protocolSucceeded;
                    var failCount = protocolFailed;
                    // Without allFinished the run is Faulted whatever the process exit code was,
                    // and no per-task results or outputs are returned.
                    if (!gotAllFinished)
                    {
                        // 没收到 allFinished —— 进程异常或被杀
                        return Fail(
                            GrabTextRunStatus.Faulted,
                            $"grabtext 未发出 allFinished 事件即退出(exitCode={exitCode})",
                            stopwatch.Elapsed,
                            exitCode);
                    }

                    // Status follows the protocol counter alone. For example, failed=0 gives
                    // Completed, while succeeded=3 with failed=1 gives Faulted with the message
                    // "grabtext 报告 failed=1，succeeded=3".
                    var status = failCount == 0 ? GrabTextRunStatus.Completed : GrabTextRunStatus.Faulted;
                    string? error = failCount == 0
                        ? null
                        : $"grabtext 报告 failed={failCount}，succeeded={successCount}";

                    // ExitCode here is the value reported in allFinished, not the one from the
                    // Exited event.
                    return new GrabTextResult
                    {
                        Status = status,
                        ExitCode = protocolExitCode,
                        Succeeded = successCount,
                        Failed = failCount,
                        Tasks = taskResults,
                        Outputs = outputs.ToArray(),
                        Elapsed = stopwatch.Elapsed,
                        ErrorMessage = error,
                    };
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException)
                {
                    // These exceptions come from the process object while waiting; they are turned
                    // into a Faulted result with no exit code.
                    return Fail(GrabTextRunStatus.Faulted, "主进程监听异常: " + ex.Message, stopwatch.Elapsed);
                }
            }
            catch (Exception ex)
            {
                // 启动阶段兜底：构建命令行、启动进程等过程中的异常必须转为业务失败结果,
                // 不能向业务层(WindowsBackgroundService.CaptureLayoutAsync)抛出不可恢复异常
                return Fail(GrabTextRunStatus.Faulted, "构建/启动 grabtext 失败: " + ex.Message, stopwatch.Elapsed);
            }
        }

        // ---------- 私有类型 ----------

        private sealed class TaskResultBuilder
        {
            /// <summary>
            /// Per-task output paths in arrival order; _seen drops repeats case-insensitively,
            /// matching the run-wide list.
            /// </summary>
            private readonly List<string> _outputs = new List<string>();
            private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public TaskResultBuilder(string taskId) { TaskId = taskId; }
            public string TaskId { get; }
            public bool Finished { get; private set; }
            public bool Success { get; private set; }
            public string? Error { get; private set; }
            public void AddOutput(string path) { if (_seen.Add(path)) _outputs.Add(path); }
            public void MarkFinished(bool success, string? error)
            {
                Finished = true;
                Success = success;
                // An empty error string is stored as null, so a task can carry no error message.
                Error = string.IsNullOrEmpty(error) ? null : error;
            }
            /// <summary>
            /// Success requires both that a taskFinished event arrived and that it reported
            /// success=true.
            /// </summary>
            public GrabTextTaskResult ToResult() => new GrabTextTaskResult
            {
                TaskId = TaskId,
                Success = Finished && Success,
                Outputs = _outputs.ToArray(),
                ErrorMessage = Error,
            };
        }

        // ---------- 协议 DTO ----------

        private sealed class StartCommand
        {
            /// <summary>
            /// Shape of the single start line written to stdin; the field names are fixed by
            /// JsonPropertyName.
            /// </summary>
            [JsonPropertyName("cmd")]      public string Command { get; set; } = "start";
            [JsonPropertyName("parallel")] public int Parallel { get; set; }
            [JsonPropertyName("timeout")]  public int Timeout { get; set; }
            [JsonPropertyName("tasks")]    public List<StartTaskItem> Tasks { get; set; } = new List<StartTaskItem>();
        }

        private sealed class StartTaskItem
        {
            /// <summary>
            /// A null TaskId is left out of the JSON entirely rather than written as null.
            /// </summary>
            [JsonPropertyName("taskId")]           [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TaskId { get; set; }
            [JsonPropertyName("defaultContent")]  public string DefaultContent { get; set; } = string.Empty;
            [JsonPropertyName("output")]          public string Output { get; set; } = string.Empty;
        }

        /// <summary>
        /// One flat DTO serves every event kind. Fields an event does not carry keep their defaults
        /// (0, false, null), so a taskFinished event without "success" reads as a failure.
        /// </summary>
        private sealed class RawEvent
        {
            [JsonPropertyName("event")]      public string Event { get; set; } = string.Empty;
            [JsonPropertyName("protocol")]   public int Protocol { get; set; }
            [JsonPropertyName("pid")]        public long Pid { get; set; }
            [JsonPropertyName("taskCount")]  public int TaskCount { get; set; }
            [JsonPropertyName("taskId")]     public string? TaskId { get; set; }
            [JsonPropertyName("page")]       public int Page { get; set; }
            [JsonPropertyName("total")]      public int Total { get; set; }
            [JsonPropertyName("path")]       public string? Path { get; set; }
            [JsonPropertyName("success")]    public bool Success { get; set; }
            [JsonPropertyName("error")]      public string? Error { get; set; }
            [JsonPropertyName("outputs")]    public string[]? Outputs { get; set; }
            [JsonPropertyName("exitCode")]   public int ExitCode { get; set; }
            [JsonPropertyName("succeeded")]  public int Succeeded { get; set; }
            [JsonPropertyName("failed")]     public int Failed { get; set; }
        }

        // ---------- 工具 ----------

        private static string? Validate(GrabTextRequest request)
        {
            // Checks run in order and the first problem found is returned. A blank path, or one
            // that points to no existing file, is checked first.
            if (string.IsNullOrWhiteSpace(request.ExePath) || !File.Exists(request.ExePath))
                return "grabtext 可执行文件不存在: " + request.ExePath;
            if (request.Tasks.Count == 0)
                return "任务列表为空";
            for (int i = 0; i < request.Tasks.Count; i++)
            {
                var t = request.Tasks[i];
                // The message gives the zero-based index of the first task whose content or output
                // path is blank.
                if (string.IsNullOrWhiteSpace(t.ContentJson) || string.IsNullOrWhiteSpace(t.OutputPath))
                    return $"任务[{i}] 的 ContentJson 或 OutputPath 为空";
            }
            // null means the request may run.
            return null;
        }

        /// <summary>
        /// Failure results carry only the status, message, elapsed time and exit code; counts,
        /// tasks and outputs keep their empty defaults.
        /// </summary>
        private static GrabTextResult Fail(GrabTextRunStatus status, string? error, TimeSpan elapsed, int exitCode = 0)
            => new GrabTextResult
            {
                Status = status,
                ExitCode = exitCode,
                ErrorMessage = error,
                Elapsed = elapsed,
            };

        private static int TryExitCode(Process process)
        {
            // Returns 0 both while the process is still running and when its state can no longer
            // be read.
            try { return process.HasExited ? process.ExitCode : 0; }
            catch { return 0; }
        }

        private static void Report(IProgress<GrabTextProgress>? progress, GrabTextPhase phase,
            string? rawLine = null, string? taskId = null, int? page = null, int? total = null,
            bool? success = null, string? outputPath = null, string? message = null)
        {
            // Does nothing when there is no progress sink. Each report is stamped with local time
            // at the moment it is built here.
            progress?.Report(new GrabTextProgress
            {
                Phase = phase,
                TaskId = taskId,
                Page = page,
                Total = total,
                Success = success,
                OutputPath = outputPath,
                Message = message,
                RawLine = rawLine,
                Timestamp = DateTimeOffset.Now,
            });
        }

        /// <summary>
        /// 进程在接收任务前退出时,汇总退出码解读、底层异常与 grabtext.log 末尾几行。
        /// </summary>
        private static async Task<string> BuildStartupFailureAsync(Process process, string? logPath, Exception? inner = null)
        {
            // Stays null if the process does not end within the wait or its exit code cannot be
            // read.
            int? exitCode = null;
            try
            {
                // Waits up to 1.5 s for the process to finish exiting; the cancellation exception
                // on timeout is swallowed.
                using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch { }

            try
            {
                if (process.HasExited)
                    exitCode = process.ExitCode;
            }
            catch { }

            var sb = new StringBuilder();
            sb.Append("grabtext 进程在接收任务前已退出");
            // For example, exit code 0xC0000135 arrives as the int -1073741515 and adds
            // "(exitCode=-1073741515)" followed by the missing-DLL hint.
            if (exitCode.HasValue)
            {
                sb.Append("(exitCode=").Append(exitCode.Value).Append(')');
                string? hint = InterpretExitCode(exitCode.Value);
                if (hint != null)
                    sb.Append('，').Append(hint);
            }
            sb.Append('。');
            if (inner != null)
                sb.Append("底层错误: ").Append(inner.Message).Append('。');

            // At most the last 8 log lines are appended, starting on a new line, when the log
            // directory and file exist.
            string tail = TryReadLogTail(logPath, 8);
            if (!string.IsNullOrEmpty(tail))
                sb.Append(Environment.NewLine).Append("grabtext.log 末尾:").Append(Environment.NewLine).Append(tail);

            return sb.ToString();
        }

        private static string? InterpretExitCode(int exitCode)
        {
            // Casting to uint lets negative int exit codes match the unsigned hexadecimal
            // constants. Unknown codes give no hint.
            switch ((uint)exitCode)
            {
                case 0xC0000135:
                    return "缺少依赖 DLL(STATUS_DLL_NOT_FOUND)，通常是调试/发布版运行库不匹配或依赖未部署完整";
                case 0xC0000139:
                    return "入口点未找到(STATUS_ENTRYPOINT_NOT_FOUND)，多为依赖 DLL 版本不匹配";
                case 0xC0000142:
                    return "DLL 初始化失败(STATUS_DLL_INIT_FAILED)";
                case 0xC0000005:
                    return "访问冲突(STATUS_ACCESS_VIOLATION)，进程崩溃";
                default:
                    return null;
            }
        }

        private static string TryReadLogTail(string? logPath, int maxLines)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logPath))
                    return string.Empty;
                // logPath names a directory; the file name inside it is fixed.
                string file = Path.Combine(logPath, "grabtext.log");
                if (!File.Exists(file))
                    return string.Empty;

                // FileShare.ReadWrite allows reading while another process still has the log open
                // for writing.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                var lines = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                    if (lines.Count > maxLines)
                        lines.RemoveAt(0);
                }
                return string.Join(Environment.NewLine, lines);
            }
            catch
            {
                // Any read error yields an empty tail, so the failure message is built without it.
                return string.Empty;
            }
        }
    }
}
