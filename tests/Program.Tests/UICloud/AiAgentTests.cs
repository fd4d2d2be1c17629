/*
 * Drives AiAgentWebBridge with JSON page messages made of command, requestId and data. It checks
 * that each reply echoes the command and requestId with a success flag and a data string, and it
 * also tests the close prompt's view model against a signed-in CloudSession. The AiAgentTests
 * constructor swaps the process-wide NLog configuration for an in-memory target, and Dispose puts
 * the old one back, so events tracked by reportEvent can be read back as module|message lines.
 * Each instance also owns a temporary folder for reference pictures. Tracked events are found by
 * polling that target with WaitForLog rather than by reading it once.
 */
using Brireria.Base.Log;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Cloud.AIAgent.ViewModels;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Program.Tests.Bll.Cloud;
using Xunit;

namespace Program.Tests.UICloud
{
    /// <summary>
    /// The AI agent window hosts the cloud page in WebView2 and hands each page message to its
    /// bridge; the bridge and the view models run here against the cloud stand-in. The tracking
    /// log is process-wide, so these run alone.
    /// </summary>
    [Collection(TrackingLogCollection.Name)]
    public class AiAgentTests : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can put the process's logging back exactly as the test found it.
        /// </summary>
        private readonly LoggingConfiguration _previous = LogManager.Configuration;
        /// <summary>
        /// Each captured line is the event's module property, a bar, then the message, and the
        /// assertions search these lines by substring.
        /// </summary>
        private readonly MemoryTarget _log = new() { Layout = "${event-properties:item=module}|${message}" };
        /// <summary>
        /// A GUID-named folder for each test instance, so no two instances share files; Dispose
        /// deletes it together with its contents.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aiagent-" + Guid.NewGuid().ToString("N"));

        public AiAgentTests()
        {
            // Every level goes only to the memory target, because the whole configuration is
            // replaced rather than extended.
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(_log);
            LogManager.Configuration = config;
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            LogManager.Configuration = _previous;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds one page message whose requestId is r- plus the command, so a reply's requestId
        /// can be checked against it. The data goes in as a string, which is JSON text where the
        /// command needs an object, and the reply text is parsed back into a JObject.
        /// </summary>
        private static async Task<JObject> Send(AiAgentWebBridge bridge, string command, string data = null)
            => JObject.Parse(await bridge.HandleAsync(new JObject { ["command"] = command, ["requestId"] = "r-" + command, ["data"] = data }.ToString()));

        [Fact]
        public async Task ThePageReadsBalanceAndNode_ReportsAnEvent_AndAddsACreatedPictureToTheCanvas()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            // The credits set here are what getBalance must return, and they come back as the
            // string 120 in data.
            session.Cloud.Credits = 120;
            var added = new List<(string Type, string Path, bool AiGenerated)>();
            var bridge = new AiAgentWebBridge(new AiAgentViewModel())
            {
                ProgramName = "Lobby",
                OnAddToCanvas = (type, path, ai) => added.Add((type, path, ai)),
            };

            var balance = await Send(bridge, "getBalance");
            Assert.Equal((true, "getBalance", "r-getBalance", "120"), ((bool)balance["success"], (string)balance["command"], (string)balance["requestId"], (string)balance["data"]));

            var node = await Send(bridge, "getNode");
            Assert.True((bool)node["success"]);
            // getNode's data is itself JSON text, holding the signed-in node's key as Key and the
            // cloud's BaseUrl as PlatformHost.
            Assert.Equal((session.Cloud.NodeKey, session.Cloud.BaseUrl), ((string)JObject.Parse((string)node["data"])["Key"], (string)JObject.Parse((string)node["data"])["PlatformHost"]));

            // The event data uses the page's field names (operation_type_var, time, value), and
            // the reply reports success on its own.
            Assert.True((bool)(await Send(bridge, "reportEvent", "{\"operation_type_var\":\"Ai_generate_image\",\"time\":\"1\",\"value\":\"cat\"}"))["success"]);
            // The tracked line carries the operation type under the name OperationType.
            var tracked = await WaitForLog("\"OperationType\":\"Ai_generate_image\"");
            // The tracked event is named AiCreation and carries the bridge's ProgramName and the
            // reported value.
            Assert.Contains("\"Event\":\"AiCreation\"", tracked);
            Assert.Contains("Lobby", tracked);
            Assert.Contains("cat", tracked);

            var add = await Send(bridge, "addToCanvas", "{\"path\":\"https://cdn.example/a.png\",\"type\":\"image\"}");
            Assert.True((bool)add["success"]);
            // Assert.Single shows the callback ran exactly once, receiving the type, the path and
            // true for the AI-generated flag.
            Assert.Equal(("image", "https://cdn.example/a.png", true), Assert.Single(added));
        }

        [Fact]
        public async Task MessagesItCannotActOnAreAnsweredWithFailure()
        {
            // Counts OnAddToCanvas calls, to show that none of the refused messages reaches the
            // canvas.
            var added = 0;
            var bridge = new AiAgentWebBridge(new AiAgentViewModel()) { OnAddToCanvas = (_, _, _) => added++ };

            // Text that is not JSON gets a failure reply, not an exception, and so does JSON that
            // has no command.
            Assert.False((bool)JObject.Parse(await bridge.HandleAsync("not json"))["success"]);
            Assert.False((bool)JObject.Parse(await bridge.HandleAsync("{\"requestId\":\"1\"}"))["success"]);
            // An unknown command fails but still echoes its command and requestId, so the reply
            // can be matched to its request.
            var unknown = await Send(bridge, "fly");
            Assert.Equal((false, "fly", "r-fly"), ((bool)unknown["success"], (string)unknown["command"], (string)unknown["requestId"]));
            // addToCanvas without a path is refused.
            Assert.False((bool)(await Send(bridge, "addToCanvas", "{\"type\":\"image\"}"))["success"]);
            Assert.Equal(0, added);

            // A blank operation type is not tracked.
            Assert.True((bool)(await Send(bridge, "reportEvent", "{\"value\":\"x\"}"))["success"]);
            // The reply is still success; only the log shows that the event was skipped.
            Assert.Contains(_log.Logs, l => l.Contains("operation_type_var is empty"));
            Assert.DoesNotContain(_log.Logs, l => l.Contains("\"Event\":\"AiCreation\""));
        }

        [Fact]
        public async Task TheReferenceContextCarriesTheCanvasSizeAndThePictureOrWhyItIsMissing()
        {
            // The Width and Height set on the bridge are echoed back in every reference context.
            var bridge = new AiAgentWebBridge(new AiAgentViewModel()) { Width = 800, Height = 600 };
            // The context is requested again after each change to the file, so each call shows the
            // picture's state at that moment.
            async Task<JObject> Context() => JObject.Parse((string)(await Send(bridge, "getReferenceContext"))["data"]);

            var none = await Context();
            // With no ReferenceImagePath set, the status is FileMissing and imageData is an empty
            // string, not null.
            Assert.Equal((800, 600, "FileMissing", ""), ((int)none["width"], (int)none["height"], (string)none["status"], (string)none["imageData"]));

            bridge.ReferenceImagePath = Path.Combine(_dir, "empty.png");
            // A file that exists but holds zero bytes reports EmptyData, which is distinct from a
            // missing file.
            File.WriteAllBytes(bridge.ReferenceImagePath, Array.Empty<byte>());
            Assert.Equal("EmptyData", (string)(await Context())["status"]);

            // With three bytes in the file the status is Success, and imageData is those bytes as
            // Base64 text.
            File.WriteAllBytes(bridge.ReferenceImagePath, new byte[] { 1, 2, 3 });
            var picture = await Context();
            Assert.Equal(("Success", "AQID"), ((string)picture["status"], (string)picture["imageData"]));
        }

        /// <summary>
        /// Polls _log up to 100 times, 50 ms apart (about five seconds), and returns the first line
        /// containing part. If no such line appears, it throws TimeoutException naming the text it
        /// looked for.
        /// </summary>
        private async Task<string> WaitForLog(string part)
        {
            for (var i = 0; i < 100; i++)
            {
                var line = _log.Logs.FirstOrDefault(l => l.Contains(part));
                if (line != null)
                {
                    return line;
                }

                await Task.Delay(50);
            }

            throw new TimeoutException("not logged: " + part);
        }
    }

    /// <summary>
    /// Placed in the CommonAppConfig collection, so it never runs at the same time as other tests
    /// of that collection.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class AiAgentCloseTipsTests
    {
        [Fact]
        public async Task ClosingWhileAnAiTaskWaitsAsksFirst_EndingTheTaskCancelsItInTheCloud()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            // With HasQueuedTask set, the cloud reports a waiting AI task to the close prompt.
            session.Cloud.HasQueuedTask = true;
            var closed = new TaskCompletionSource();
            // The callback is how the prompt closes the agent, and completing closed shows that
            // the callback was called.
            var tips = new AiAgentCloseTipsViewModel(() => closed.TrySetResult());
            var asked = new TaskCompletionSource();
            // The status is set after OnLoaded returns, so the test waits for it to change to
            // WaitAgent.
            tips.PropertyChanged += (_, _) => { if (tips.CurrentUserWaitAgentTaskStatus == "WaitAgent") asked.TrySetResult(); };

            tips.OnLoaded();
            await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // While a task waits, the prompt asks instead of closing the agent.
            Assert.False(closed.Task.IsCompleted);

            // Ending the waiting task clears the queued flag in the cloud.
            await tips.CancelWaitAgicTask();
            Assert.False(session.Cloud.HasQueuedTask);

            // Nothing waiting: the prompt closes the agent at once.
            tips.OnLoaded();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // After the callback the status reads None.
            Assert.Equal("None", tips.CurrentUserWaitAgentTaskStatus);
        }
    }

    /// <summary>The log configuration is process-wide, so the tests that read it run alone.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class TrackingLogCollection
    {
        /// <summary>
        /// The name that AiAgentTests uses in its [Collection]. DisableParallelization keeps this
        /// collection from running alongside any other collection.
        /// </summary>
        public const string Name = "TrackingLog";
    }
}
