/*
 * Runs GrabTextCaptureService.CaptureAsync end to end against a generated bash script. Tool writes
 * the script into a Guid-named temp folder that the constructor creates and Dispose deletes. The
 * script first saves its command-line arguments and its first stdin line to files, then runs the
 * test's body, which prints the events. Each test then checks two things: the result the service
 * built from those events, and what the service sent the tool. The tests need bash and Unix file
 * modes.
 */
using System.Text.Json;
using Nova.GrabText;
using Xunit;

namespace Program.Tests.Core.GrabText
{
    /// <summary>
    /// The grabtext client against a small shell script in a temp folder that speaks the same
    /// stdin/stdout protocol (one start line in, NDJSON events out).
    /// </summary>
    public class GrabTextCaptureServiceTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "grabtext-" + Guid.NewGuid().ToString("N"));

        public GrabTextCaptureServiceTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private string ArgsFile => Path.Combine(_dir, "args.txt");
        private string StdinFile => Path.Combine(_dir, "stdin.txt");

        /// <summary>Writes a script that records its arguments and first stdin line, then runs body.</summary>
        private string Tool(string body)
        {
            var path = Path.Combine(_dir, "grabtext.sh");
            // printf writes one argument per line, so ReadAllLines later returns the arguments and
            // an argument with spaces stays on one line. read -r takes only the first stdin line,
            // which is the start command. Stripping "\r" keeps CRLF line endings in a raw string
            // from breaking bash.
            File.WriteAllText(path,
                "#!/bin/bash\n" +
                $"printf '%s\\n' \"$@\" > '{ArgsFile}'\n" +
                $"read -r line; printf '%s\\n' \"$line\" > '{StdinFile}'\n" +
                body.Replace("\r", ""));
            // Owner read, write and execute let the service start the script directly as ExePath.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        private static GrabTextRequest Request(string exe, params GrabTextTask[] tasks) => new()
        {
            ExePath = exe,
            Parallel = 2,
            Tasks = tasks,
        };

        /// <summary>
        /// The id is wrapped into the HTML so the test can tell which task's content was sent as
        /// defaultContent.
        /// </summary>
        private static GrabTextTask Task(string id, string output) => new() { TaskId = id, ContentJson = "<html>" + id + "</html>", OutputPath = output };

        [Fact]
        public async Task EventsAreCollectedPerTask()
        {
            // Besides the events, the script prints a non-JSON line, which must surface as a Log
            // event. The second task has no id, and the tool answers it as "task_1", the id
            // generated for index 1. The finished outputs of task "a" name "/o/A_001.png" in a
            // different case from its progress path.
            var exe = Tool("""
                echo '{"event":"ready","protocol":1,"pid":42,"taskCount":2}'
                echo 'plain log line'
                echo '{"event":"taskStarted","taskId":"a"}'
                echo '{"event":"progress","taskId":"a","page":1,"total":2,"path":"/o/a_001.png","success":true}'
                echo '{"event":"progress","taskId":"a","page":2,"total":2,"path":"/o/a_002.png","success":false,"error":"blank"}'
                echo '{"event":"taskFinished","taskId":"a","success":true,"outputs":["/o/A_001.png"]}'
                echo '{"event":"taskFinished","taskId":"task_1","success":true,"outputs":["/o/b.png"]}'
                echo '{"event":"allFinished","exitCode":0,"succeeded":2,"failed":0}'
                """);
            var events = new List<GrabTextProgress>();
            var request = new GrabTextRequest
            {
                ExePath = exe,
                Parallel = 2,
                LogPath = "/logs/grab text",
                FontFiles = new[] { "/fonts/My Font.ttf" },
                Tasks = new[] { Task("a", "/o/a.png"), new GrabTextTask { ContentJson = "<p/>", OutputPath = "/o/b.png" } },
            };

            // SyncProgress reports on the calling thread, so events is complete when the await
            // returns.
            var result = await new GrabTextCaptureService().CaptureAsync(request, new SyncProgress(events.Add));

            Assert.Equal((GrabTextRunStatus.Completed, 0, 2, 0, null), (result.Status, result.ExitCode, result.Succeeded, result.Failed, result.ErrorMessage));
            // Paths are de-duplicated without regard to case; only successful pages count.
            Assert.Equal(new[] { "/o/a_001.png", "/o/b.png" }, result.Outputs);
            Assert.Equal(new[] { ("a", true), ("task_1", true) }, result.Tasks.Select(t => (t.TaskId, t.Success)));
            Assert.Equal(new[] { "/o/a_001.png" }, result.Tasks[0].Outputs);
            // The Ready message is built from the protocol, pid and taskCount fields of the ready
            // event.
            Assert.Contains(events, e => e.Phase == GrabTextPhase.Ready && e.Message == "protocol=v1 pid=42 taskCount=2");
            Assert.Contains(events, e => e.Phase == GrabTextPhase.Log && e.RawLine == "plain log line");
            Assert.Contains(events, e => e.Phase == GrabTextPhase.PageProgress && e.Page == 2 && e.Success == false && e.Message == "blank");

            // One start line: the task without an id is sent without one.
            using var start = JsonDocument.Parse(File.ReadAllText(StdinFile));
            Assert.Equal(("start", 2), (start.RootElement.GetProperty("cmd").GetString(), start.RootElement.GetProperty("parallel").GetInt32()));
            var tasks = start.RootElement.GetProperty("tasks");
            Assert.Equal(("a", "<html>a</html>", "/o/a.png"),
                (tasks[0].GetProperty("taskId").GetString(), tasks[0].GetProperty("defaultContent").GetString(), tasks[0].GetProperty("output").GetString()));
            // The task sent without an id has no taskId property at all; an empty value would fail
            // this check too.
            Assert.False(tasks[1].TryGetProperty("taskId", out _));

            var args = File.ReadAllLines(ArgsFile);
            Assert.Contains("--json-events", args);
            // The value that follows each option is one argument, with its space kept.
            Assert.Equal("/fonts/My Font.ttf", args[Array.IndexOf(args, "--font-file") + 1]);
            Assert.Equal("/logs/grab text", args[Array.IndexOf(args, "--log-path") + 1]);
            // This request sets no overall timeout, and --overall-timeout is not passed.
            Assert.DoesNotContain("--overall-timeout", args);
        }

        [Fact]
        public async Task OutcomeRules()
        {
            // A reported failure makes the run faulted, and the task keeps its error.
            var failed = await new GrabTextCaptureService().CaptureAsync(Request(Tool("""
                echo '{"event":"taskFinished","taskId":"a","success":false,"error":"timeout"}'
                echo '{"event":"allFinished","exitCode":1,"succeeded":0,"failed":1}'
                """), Task("a", "/o/a.png")));
            // ExitCode and Failed come from the allFinished event.
            Assert.Equal((GrabTextRunStatus.Faulted, 1, 1), (failed.Status, failed.ExitCode, failed.Failed));
            Assert.Equal(("timeout", false), (failed.Tasks[0].ErrorMessage, failed.Tasks[0].Success));

            // Exiting without allFinished is a fault whatever was reported before.
            var cut = await new GrabTextCaptureService().CaptureAsync(Request(Tool("""
                echo '{"event":"taskFinished","taskId":"a","success":true}'
                exit 3
                """), Task("a", "/o/a.png")));
            // Without allFinished, the exit code comes from the process itself; here that is 3.
            Assert.Equal((GrabTextRunStatus.Faulted, 3), (cut.Status, cut.ExitCode));
            Assert.Contains("allFinished", cut.ErrorMessage);
            // The taskFinished that was reported before the exit is dropped, not kept as a result.
            Assert.Empty(cut.Tasks);

            // A task that never finished reports failure even with pages done.
            var open = await new GrabTextCaptureService().CaptureAsync(Request(Tool("""
                echo '{"event":"progress","taskId":"a","path":"/o/a_001.png","success":true}'
                echo '{"event":"allFinished","exitCode":0,"succeeded":0,"failed":0}'
                """), Task("a", "/o/a.png")));
            // The run still counts as Completed because allFinished arrived. The task is marked
            // failed because it never sent taskFinished, but it keeps its page outputs.
            Assert.Equal(GrabTextRunStatus.Completed, open.Status);
            Assert.False(open.Tasks[0].Success);
            Assert.Equal(new[] { "/o/a_001.png" }, open.Tasks[0].Outputs);
        }

        [Fact]
        public async Task AllFinishedHandledAfterTheExitStillCompletesTheRun()
        {
            var exe = Tool("""
                echo '{"event":"ready","protocol":1,"pid":42,"taskCount":1}'
                echo '{"event":"taskFinished","taskId":"a","success":true,"outputs":["/o/a.png"]}'
                echo '{"event":"allFinished","exitCode":0,"succeeded":1,"failed":0}'
                """);

            // A slow listener holds up the stdout lines until well after the tool has exited.
            var result = await new GrabTextCaptureService().CaptureAsync(Request(exe, Task("a", "/o/a.png")),
                new SyncProgress(p => { if (p.Phase == GrabTextPhase.Ready) Thread.Sleep(3000); }));

            Assert.Equal((GrabTextRunStatus.Completed, 1), (result.Status, result.Succeeded));
            Assert.Equal(new[] { "/o/a.png" }, result.Outputs);
        }

        [Fact]
        public async Task BadRequestsFailBeforeTheToolStarts()
        {
            // If this script ever ran, it would create ArgsFile, so the check at the end proves
            // that no bad request started the tool.
            var exe = Tool("echo '{\"event\":\"allFinished\"}'\n");
            var service = new GrabTextCaptureService();

            var noExe = await service.CaptureAsync(Request(Path.Combine(_dir, "none.exe"), Task("a", "/o/a.png")));
            Assert.Equal(GrabTextRunStatus.Faulted, noExe.Status);
            Assert.Contains("none.exe", noExe.ErrorMessage);
            // An empty Tasks array is refused with the empty-task-list message.
            Assert.Equal("任务列表为空", (await service.CaptureAsync(Request(exe))).ErrorMessage);
            // The task at index 1 has a whitespace-only output path, and the error names it by
            // that index.
            Assert.Contains("任务[1]", (await service.CaptureAsync(Request(exe, Task("a", "/o/a.png"), Task("b", " ")))).ErrorMessage);
            // An explicit id colliding with a generated one.
            var clash = await service.CaptureAsync(Request(exe, Task("task_1", "/o/a.png"), new GrabTextTask { ContentJson = "x", OutputPath = "/o/b.png" }));
            Assert.Contains("task_1", clash.ErrorMessage);

            Assert.False(File.Exists(ArgsFile));
        }

        [Fact]
        public async Task CancelIsSentToTheTool()
        {
            // {"{"} and {"}"} write literal braces in the interpolated raw string. The script
            // waits for a second stdin line and appends it, so line [1] of StdinFile is whatever
            // the service sends after the start command.
            var exe = Tool($"""
                echo '{"{"}"event":"ready"{"}"}'
                read -r cancel; printf '%s\n' "$cancel" >> '{StdinFile}'
                exit 0
                """);
            using var cts = new CancellationTokenSource();
            // Ready is signalled only once the tool is running, so the cancel reaches a live
            // process that is still reading stdin.
            var ready = new TaskCompletionSource();

            var run = new GrabTextCaptureService().CaptureAsync(Request(exe, Task("a", "/o/a.png")),
                new SyncProgress(p => { if (p.Phase == GrabTextPhase.Ready) ready.TrySetResult(); }), cts.Token);
            // Both waits have time limits, so a hang fails the test and does not stall the run.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
            cts.Cancel();
            var result = await run.WaitAsync(TimeSpan.FromSeconds(5));

            // Cancelling faults the run even though the script exits with code 0, because no
            // allFinished was ever sent.
            Assert.Equal(GrabTextRunStatus.Faulted, result.Status);
            Assert.Equal("{\"cmd\":\"cancel\"}", File.ReadAllLines(StdinFile)[1]);
        }

        /// <summary>Reports on the calling thread, so events are in order when the call returns.</summary>
        private sealed class SyncProgress : IProgress<GrabTextProgress>
        {
            private readonly Action<GrabTextProgress> _report;
            public SyncProgress(Action<GrabTextProgress> report) => _report = report;
            /// <summary>
            /// The lock lets only one callback run at a time, so callbacks such as List.Add are
            /// never run concurrently.
            /// </summary>
            public void Report(GrabTextProgress value) { lock (this) _report(value); }
        }
    }
}
