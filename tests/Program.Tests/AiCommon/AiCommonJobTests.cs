/*
 * Tests the cloud job client end to end against a local HTTP server. It covers waiting on a
 * history record while merging server-sent progress events with status polls, submitting a
 * beautify job and reading back the record or business error, and uploading files through an
 * upload delegate. The gateway's invoker turns each call into a real HTTP request, so method,
 * path, query and body can be checked on the server side.
 */
using System.Text;
using System.Text.Json;
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Progress;
using Program.Tests.Network;
using Xunit;

namespace Program.Tests.AiCommon
{
    public class AiCommonJobTests
    {
        /// <summary>
        /// One shared client serves both the invoker and the upload delegate.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>Plain HTTP invoker against the in-test server (the program passes its cloud transport here).</summary>
        internal static AiCommonHttpInvoker Invoker(string baseUrl) => async (method, path, json, ct) =>
        {
            // The method enum's name, upper-cased, becomes the HTTP verb; Get becomes GET.
            using var request = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), baseUrl + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request, ct);
            // Error statuses are returned as data along with their body rather than thrown.
            return new AiCommonRawHttpResult { StatusCode = (int)response.StatusCode, Body = await response.Content.ReadAsStringAsync(ct) };
        };

        [Fact]
        public async Task WaitAsync_ForwardsSseProgressAndPollSteps_UntilSuccess()
        {
            var progress = new List<AiCommonStepProgress>();
            string statusQuery = null;
            var pollsAfterSse = 0;
            // The server streams four SSE frames on /sse/42 and treats every other path as the
            // status poll.
            using var server = new LocalHttpServer(async ctx =>
            {
                if (ctx.Request.Url!.AbsolutePath == "/sse/42")
                {
                    ctx.Response.ContentType = "text/event-stream";
                    ctx.Response.SendChunked = true;
                    // heartbeat and done give no progress. stage_start and narration each give one
                    // item at step 1.
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                        "event: heartbeat\ndata: {}\n\n" +
                        "event: stage_start\ndata: {\"stepName\":\"htmlGeneration\"}\n\n" +
                        "event: narration\ndata: {\"data\":{\"text\":\"Laying out\"}}\n\n" +
                        "event: done\ndata: {}\n\n"));
                    return;
                }

                statusQuery = ctx.Request.Url.PathAndQuery;
                int seen;
                // Polls return a status 2 record until two SSE progress items have arrived, which
                // fixes the order of the expected progress list.
                lock (progress) seen = progress.Count;
                // Next, the first poll returns status 3 with the id as a string and a progress
                // block, which maps render to step 3 with the last narration as subtitle. The
                // following poll returns status 5 with result data and ends the wait as a success.
                var item = seen < 2 ? "{\"id\":42,\"status\":2}"
                    : pollsAfterSse++ == 0
                        ? "{\"id\":\"42\",\"status\":3,\"beautifyProgress\":{\"currentStep\":\"render\",\"narrations\":[{\"text\":\"Rendering\"}]}}"
                        : "{\"id\":42,\"status\":5,\"resultData\":{\"html\":\"<p/>\"}}";
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json",
                    Encoding.UTF8.GetBytes("{\"data\":{\"value\":[" + item + "]}}"));
            });
            var sse = new SseClient();
            var waiter = new AiCommonHistoryWaiter(
                new AiCommonGateway(Invoker(server.BaseUrl)),
                (hid, ct) => sse.ReadEventsAsync(server.BaseUrl + "sse/" + hid, null, ct),
                pollInterval: TimeSpan.FromMilliseconds(20));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            var result = await waiter.WaitAsync(42, p => { lock (progress) progress.Add(p); }, timeout.Token);

            Assert.True(result.IsSuccess);
            Assert.Equal(42, result.Record!.Id);
            // ResultData holds the raw JSON text of the result object.
            Assert.Equal("{\"html\":\"<p/>\"}", result.Record.ResultData);
            // Polls ask for the record through the ids query on the history status path.
            Assert.Equal("/v1/web-backend-service/aigc/history/status?ids=42", statusQuery);
            // The narration keeps the step index of the stage before it.
            Assert.Equal(new (int?, string)[] { (1, "htmlGeneration"), (1, "Laying out"), (3, "Rendering") },
                progress.Select(p => (p.StepIndex, p.Subtitle)).ToArray());
        }

        [Fact]
        public void Parse_StageFrame_MapsCloudStepToLocalProgress()
        {
            var parsed = AiCommonSseEventParser.Parse(
                new SseEvent("stage_start", "{\"stepName\":\"imageFilling\",\"stepIndex\":0}"),
                AiCommonSseEventParser.MapBeautifyCloudStepToLocal);

            Assert.Equal(AiCommonSseSignalKind.Progress, parsed.Kind);
            // The step name wins over the given stepIndex 0, so imageFilling maps to local step 2.
            Assert.Equal(2, parsed.Progress!.StepIndex);
            Assert.Equal("imageFilling", parsed.Progress.Subtitle);
            Assert.Equal(AiCommonStepProgressMode.Running, parsed.Progress.Mode);
        }

        [Fact]
        public async Task SubmitBeautifyAsync_ParsesRecord_AndBusinessErrorCode()
        {
            string method = null, path = null, body = null;
            var calls = 0;
            using var server = new LocalHttpServer(async ctx =>
            {
                method = ctx.Request.HttpMethod;
                path = ctx.Request.Url!.AbsolutePath;
                using (var reader = new StreamReader(ctx.Request.InputStream))
                    body = await reader.ReadToEndAsync();
                var reply = Interlocked.Increment(ref calls) == 1
                    ? "{\"data\":{\"id\":\"9007199254740993\",\"status\":1,\"taskId\":\"t-1\"}}"
                    : "{\"data\":{\"error\":{\"code\":\"13301\"}}}";
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes(reply));
            });
            var gateway = new AiCommonGateway(Invoker(server.BaseUrl));

            var ok = await gateway.SubmitBeautifyAsync("{\"pages\":[]}", "Asia/Shanghai", "s1", null, "warm");
            // The request body is parsed before the second submit, which overwrites the captured
            // body.
            var sent = JsonDocument.Parse(body).RootElement;
            var refused = await gateway.SubmitBeautifyAsync("{}", "UTC", null, null, null);

            Assert.True(ok.IsSuccess);
            Assert.Equal(9007199254740993L, ok.Record!.Id);
            Assert.Equal("t-1", ok.Record.TaskId);
            Assert.Equal(("POST", "/v1/web-backend-service/aigc/beautify"), (method, path));
            // The page JSON is sent as a string property, not as nested JSON.
            Assert.Equal("{\"pages\":[]}", sent.GetProperty("polotnoJsonText").GetString());
            Assert.Equal("s1", sent.GetProperty("styleId").GetString());
            Assert.False(refused.IsSuccess);
            Assert.Null(refused.Record);
            // The string code 13301 is read as a number and classed as a credit error.
            Assert.Equal(13301, refused.Error!.Code);
            Assert.Equal(AiCommonErrorKind.Credit, refused.Error.Kind);
        }

        [Fact]
        public async Task UploadAsync_UploadsEachFileInOrder_AndReturnsCloudUrls()
        {
            // The files go in a fresh temporary directory, which is deleted in finally even if an
            // assertion fails.
            var dir = Directory.CreateTempSubdirectory("aicommon-oss");
            var received = new List<string>();
            using var server = new LocalHttpServer(async ctx =>
            {
                using var reader = new StreamReader(ctx.Request.InputStream);
                lock (received) received.Add(ctx.Request.Url!.AbsolutePath + "=" + reader.ReadToEnd());
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "text/plain",
                    Encoding.UTF8.GetBytes("http://127.0.0.1/cdn" + ctx.Request.Url.AbsolutePath));
            });
            try
            {
                var a = Path.Combine(dir.FullName, "a.png");
                var b = Path.Combine(dir.FullName, "b.jpg");
                File.WriteAllText(a, "AAA");
                File.WriteAllText(b, "BB");
                // The delegate uploads one local file and returns the response text as that file's
                // cloud URL.
                var uploader = new AiCommonOssUploader(async (local, ct) =>
                {
                    using var content = new ByteArrayContent(await File.ReadAllBytesAsync(local, ct));
                    using var response = await Http.PutAsync(server.BaseUrl + "oss/" + Path.GetFileName(local), content, ct);
                    return await response.Content.ReadAsStringAsync(ct);
                });

                var result = await uploader.UploadAsync(new[] { a, b });

                Assert.True(result.IsSuccess);
                // Each result item pairs a local path with its URL in input order, and the server
                // received the uploads in the same order.
                Assert.Equal(new[] { (a, "http://127.0.0.1/cdn/oss/a.png"), (b, "http://127.0.0.1/cdn/oss/b.jpg") },
                    result.Items.Select(i => (i.LocalPath, i.CloudUrl)).ToArray());
                Assert.Equal(new[] { "/oss/a.png=AAA", "/oss/b.jpg=BB" }, received);
            }
            finally
            {
                dir.Delete(true);
            }
        }
    }
}
