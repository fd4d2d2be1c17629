using Brireria.Base.Network.Http.Sse;
using Brireria.BLL.Cloud.AiResize;
using Brireria.Core.TemplateAi;
using Config.Cloud;
using Xunit;

namespace Program.Tests.Bll.Cloud
{
    /// <summary>
    /// The wait AiResizeService runs after a submit, with its SSE URL on the {host}/apis route and
    /// the history-status query deciding the end. (AiResizeService itself is out of the build until
    /// PlayListService comes in.)
    /// </summary>
    [Collection("CommonAppConfig")]
    public class AiResizeStatusTests
    {
        /// <summary>
        /// Builds the SSE URL and headers as a resize submit would and polls status every 50 ms.
        /// Each step index is recorded under a lock, and the wait gives up after 20 seconds.
        /// </summary>
        private static Task<AiResizeWaitResult> WaitAsync(CloudSession session, string id, List<int> steps)
        {
            var url = CloudGatewayUrlBuilder.BuildPlatformApisUrl(session.Cloud.BaseUrl, $"v1/web-backend-service/aigc/resize/{id}/sse");
            var headers = new Dictionary<string, string> { ["authorization"] = session.Cloud.AccessToken, ["Accept"] = "text/event-stream" };
            var core = new AiResizeWaitCore(new SseClient(), new AiResizeStatusQuery(), TimeSpan.FromMilliseconds(50));
            return core.WaitUntilTerminalAsync(id, url, headers, new Progress<AiResizeStepProgress>(p => { lock (steps) steps.Add(p.StepIndex); }),
                new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        }

        [Fact]
        public async Task Wait_EndsWithTheResultOfTheTask_OrTheCloudErrorCode()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            session.Cloud.ResizeResults[7] = "{\"width\":1080,\"height\":1920,\"pages\":[]}";
            var steps = new List<int>();

            var done = await WaitAsync(session, "7", steps);
            Assert.Equal(AiResizeWaitOutcome.Success, done.Outcome);
            Assert.Equal("{\"width\":1080,\"height\":1920,\"pages\":[]}", done.PolotnoJsonText);
            // The wait asked the history status route for id 7.
            Assert.Contains(session.Cloud.Requests, r => r.Path == "v1/web-backend-service/aigc/history/status" && r.Query["ids"] == "7");

            var missing = await WaitAsync(session, "8", new List<int>());
            // An id with no stored result ends Failed with the message "404".
            Assert.Equal((AiResizeWaitOutcome.Failed, "404"), (missing.Outcome, missing.ErrorMessage));
        }
    }
}
