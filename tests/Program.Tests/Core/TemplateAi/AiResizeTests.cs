/*
 * Unit tests for AI resize: the aspect-ratio eligibility check, the wait loop that combines a
 * cloud event stream with status polling, the mapping of stream events onto four local steps, and
 * replacing a scene's page with an imported result. ScriptedStatusQuery answers polls from a
 * script and counts them. StepSink records reported step indexes. CloudPlatformStandin serves a
 * fixed SSE body at SsePath and records the requests it receives. In the wait tests, a poll can be
 * held until the sink has seen step 2, which forces stream progress to arrive before the terminal
 * poll.
 */
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.TemplateAi;
using CloudPlatform.Standin;
using Xunit;

namespace Program.Tests.Core.TemplateAi
{
    public class AiResizeTests
    {
        /// <summary>
        /// The only route the test cloud maps; the first wait test also checks that a GET reached
        /// it.
        /// </summary>
        private const string SsePath = "v1/web-backend-service/aigc/resize/42/sse";

        /// <summary>Answers the status polls in turn; the last answer repeats.</summary>
        private sealed class ScriptedStatusQuery : IAiResizeStatusQuery
        {
            /// <summary>
            /// Each poll dequeues one answer until the queue is empty.
            /// </summary>
            private readonly Queue<Func<CancellationToken, Task<AiResizeStatusSnapshot>>> _answers;
            /// <summary>
            /// Holds the most recent answer, which is returned again on every poll after the queue
            /// runs out.
            /// </summary>
            private Func<CancellationToken, Task<AiResizeStatusSnapshot>> _last;
            /// <summary>
            /// Polls may arrive from other threads, so the count is incremented atomically. Tests
            /// compare it with exact poll counts, such as 0 for a blank id.
            /// </summary>
            public int Calls;

            public ScriptedStatusQuery(params Func<CancellationToken, Task<AiResizeStatusSnapshot>>[] answers)
                => _answers = new Queue<Func<CancellationToken, Task<AiResizeStatusSnapshot>>>(answers);

            public Task<AiResizeStatusSnapshot> QueryStatusAsync(string aigcId, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Calls);
                if (_answers.Count > 0)
                {
                    _last = _answers.Dequeue();
                }

                // The wait loop's token is passed on so that a held answer can be cancelled along
                // with the wait.
                return _last(cancellationToken);
            }
        }

        private sealed class StepSink : IProgress<AiResizeStepProgress>
        {
            public readonly List<int> Steps = new();
            /// <summary>
            /// RunContinuationsAsynchronously keeps a poll awaiting SawTwo from resuming inline
            /// inside Report on the reporting thread.
            /// </summary>
            public readonly TaskCompletionSource<bool> SawTwo = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Report(AiResizeStepProgress value)
            {
                lock (Steps)
                {
                    Steps.Add(value.StepIndex);
                }

                if (value.StepIndex == 2)
                {
                    SawTwo.TrySetResult(true);
                }
            }

            /// <summary>
            /// Checks up to 200 times, 10 ms apart (about 2 s), for a step that may be reported
            /// after the wait has already returned. On timeout it returns what was collected, so a
            /// failing assertion shows the actual steps.
            /// </summary>
            public async Task<int[]> WaitForAsync(int step)
            {
                for (var i = 0; i < 200; i++)
                {
                    lock (Steps)
                    {
                        if (Steps.Contains(step))
                        {
                            return Steps.ToArray();
                        }
                    }

                    await Task.Delay(10);
                }

                lock (Steps)
                {
                    return Steps.ToArray();
                }
            }
        }

        /// <summary>
        /// Builds a poll answer that completes immediately with the given status, JSON and error
        /// code.
        /// </summary>
        private static Func<CancellationToken, Task<AiResizeStatusSnapshot>> Status(int status, string json = null, string error = null)
            => _ => Task.FromResult(new AiResizeStatusSnapshot { Status = status, PolotnoJsonText = json, ErrorCode = error });

        private static CloudPlatformStandin CloudWithSse(string body)
        {
            var cloud = new CloudPlatformStandin();
            cloud.Map("GET", SsePath, _ => new CloudResponse { Body = body });
            return cloud;
        }

        [Fact]
        public void ResizeIsOfferedOnlyWhenTheAspectRatioDiffers()
        {
            var core = new AiResizeEligibilityCore();

            // The cross products differ, 1920·1920 against 1080·1080, so landscape to portrait is
            // offered.
            Assert.True(core.ShouldOffer(1920, 1080, 1080, 1920));
        }

        [Fact]
        public void SameSizeSameRatioOrBadSizesNeverOffer()
        {
            var core = new AiResizeEligibilityCore();

            Assert.False(core.ShouldOffer(1920, 1080, 1920, 1080));
            // 1920·720 = 1080·1280 = 1382400, so these two sizes have the same ratio and nothing
            // is offered.
            Assert.False(core.ShouldOffer(1920, 1080, 1280, 720));
            // Cross products past int.MaxValue still compare exactly.
            Assert.False(core.ShouldOffer(60000, 50000, 120000, 100000));
            Assert.True(core.ShouldOffer(60000, 50000, 120000, 100001));
            // Zero or negative dimensions are rejected instead of being compared.
            Assert.False(core.ShouldOffer(0, 1080, 1080, 1920));
            Assert.False(core.ShouldOffer(1920, 1080, 1080, -1));
        }

        [Fact]
        public async Task WaitFollowsTheCloudStreamAndEndsWithTheResultJson()
        {
            // The second event nests its step name under data.data. It must still map to step 2,
            // because the first poll waits for step 2.
            const string body =
                "event: stage_start\ndata: {\"stepName\":\"qwenResize\"}\n\n" +
                "event: stage_done\ndata: {\"data\":{\"stepName\":\"reverseToPolotno\"}}\n\n";
            using var cloud = CloudWithSse(body);
            var sink = new StepSink();
            // The result is held back until the stream's step 2 has arrived.
            var query = new ScriptedStatusQuery(
                async ct => { await sink.SawTwo.Task.WaitAsync(TimeSpan.FromSeconds(10), ct); return new AiResizeStatusSnapshot { Status = 3 }; },
                Status(5, "{\"pages\":[]}"));
            var core = new AiResizeWaitCore(new SseClient(), query, TimeSpan.FromMilliseconds(10));

            var result = await core.WaitUntilTerminalAsync(
                "42", cloud.BaseUrl + SsePath, new Dictionary<string, string> { ["Accept"] = "text/event-stream" },
                sink, CancellationToken.None);

            Assert.Equal(AiResizeWaitOutcome.Success, result.Outcome);
            Assert.Equal("{\"pages\":[]}", result.PolotnoJsonText);
            // Step 3 is reported on success and must be the last entry. It may land after the wait
            // has returned, hence WaitForAsync.
            var steps = await sink.WaitForAsync(3);
            Assert.Contains(2, steps);
            Assert.Equal(3, steps[^1]);
            Assert.Contains(cloud.Requests, r => r.Path == SsePath && r.Method == "GET");
        }

        [Fact]
        public async Task ProgressNeverGoesBackWhenAPollLagsBehindTheStream()
        {
            // The unknown stage carries stepIndex 4, which the fallback maps to step 2.
            using var cloud = CloudWithSse("event: stage_start\ndata: {\"stepIndex\":4}\n\n");
            var sink = new StepSink();
            // Status 2 maps to step 1, below the stream's step 2, and must be dropped.
            var query = new ScriptedStatusQuery(
                async ct => { await sink.SawTwo.Task.WaitAsync(TimeSpan.FromSeconds(10), ct); return new AiResizeStatusSnapshot { Status = 2 }; },
                Status(5, "{}"));
            var core = new AiResizeWaitCore(new SseClient(), query, TimeSpan.FromMilliseconds(10));

            var result = await core.WaitUntilTerminalAsync("42", cloud.BaseUrl + SsePath, null, sink, CancellationToken.None);

            Assert.Equal(AiResizeWaitOutcome.Success, result.Outcome);
            // Exactly 2 then 3: the status-2 poll mapping to step 1 adds nothing.
            Assert.Equal(new[] { 2, 3 }, await sink.WaitForAsync(3));
        }

        [Fact]
        public async Task WaitEndsFailedOrCanceledOnTheTerminalBranches()
        {
            var noSse = new SseClient();

            // A blank id fails before any poll.
            var idle = new ScriptedStatusQuery(Status(1));
            // A whitespace-only id counts as blank, and this constructor takes no poll interval.
            var blank = await new AiResizeWaitCore(noSse, idle).WaitUntilTerminalAsync(" ", null, null, null, CancellationToken.None);
            Assert.Equal((AiResizeWaitOutcome.Failed, "invalid_aigc_id", 0), (blank.Outcome, blank.ErrorMessage, idle.Calls));

            // Status 6 fails with its error code, or "status_6" when it has none.
            var coded = await new AiResizeWaitCore(noSse, new ScriptedStatusQuery(Status(6, error: "60009")))
                .WaitUntilTerminalAsync("1", null, null, null, CancellationToken.None);
            Assert.Equal((AiResizeWaitOutcome.Failed, "60009"), (coded.Outcome, coded.ErrorMessage));
            var uncoded = await new AiResizeWaitCore(noSse, new ScriptedStatusQuery(Status(6)))
                .WaitUntilTerminalAsync("1", null, null, null, CancellationToken.None);
            Assert.Equal("status_6", uncoded.ErrorMessage);

            // Status 5 without JSON and a failing query are not terminal: polling goes on.
            var patient = new ScriptedStatusQuery(
                Status(5, "  "),
                _ => throw new InvalidOperationException("network down"),
                Status(5, "{\"ok\":1}"));
            // Three polls are needed: whitespace JSON is not a result, the exception is swallowed,
            // and the third answer succeeds.
            var later = await new AiResizeWaitCore(noSse, patient, TimeSpan.FromMilliseconds(5))
                .WaitUntilTerminalAsync("1", null, null, null, CancellationToken.None);
            Assert.Equal((AiResizeWaitOutcome.Success, "{\"ok\":1}", 3), (later.Outcome, later.PolotnoJsonText, patient.Calls));

            // The caller's token during the pause between polls ends the wait as Canceled.
            using var cts = new CancellationTokenSource();
            // The first poll cancels the caller's token and returns a running status. The
            // one-minute pause that follows ends by cancellation instead of running out.
            var running = new ScriptedStatusQuery(_ => { cts.Cancel(); return Task.FromResult(new AiResizeStatusSnapshot { Status = 1 }); });
            var canceled = await new AiResizeWaitCore(noSse, running, TimeSpan.FromMinutes(1))
                .WaitUntilTerminalAsync("1", null, null, null, cts.Token);
            Assert.Equal((AiResizeWaitOutcome.Canceled, "canceled"), (canceled.Outcome, canceled.ErrorMessage));
        }

        [Fact]
        public void StreamEventsMapOntoTheFourLocalSteps()
        {
            // Wraps an event type and its data into an SseEvent and returns the mapped step, or
            // null.
            int? Map(string type, string data = "") => AiResizeSseStepMapper.TryMap(new SseEvent(type, data));

            Assert.Equal(0, Map("stage_start", "{\"stepName\":\"renderSource\"}"));
            // The "step" key is read as well as "stepName", and the upper-case name still matches
            // step 1.
            Assert.Equal(1, Map("stage_done", "{\"step\":\"QWENRESIZE\"}"));
            Assert.Equal(2, Map("narration", "{\"data\":{\"stepName\":\"rewriteBackgroundImages\"}}"));
            Assert.Equal(3, Map("stage_start", "{\"stepName\":\"validation\"}"));
            // An unknown name falls through to stepIndex: 0-2 → 0, 3 → 1, 4-5 → 2, 6+ → 3.
            Assert.Equal(new int?[] { 0, 1, 2, 3 },
                new[] { 2, 3, 5, 6 }.Select(i => Map("stage_done", $"{{\"stepName\":\"x\",\"stepIndex\":{i}}}")).ToArray());
            // A done event needs no data and maps to the last step.
            Assert.Equal(3, Map("done"));
            Assert.Null(Map("heartbeat"));
            // error and message events give no step even when they carry a known name.
            Assert.Null(Map("error", "{\"stepName\":\"validation\"}"));
            Assert.Null(Map("message", "{\"stepName\":\"validation\"}"));
            // Stage events without data or with broken data count as step 0; narration gives none.
            Assert.Equal(0, Map("stage_start"));
            Assert.Equal(0, Map("stage_done", "{not json"));
            // A stepName that is not a string is handled like broken data and gives step 0.
            Assert.Equal(0, Map("stage_done", "{\"stepName\":5}"));
            Assert.Null(Map("narration"));
            Assert.Null(Map("narration", "{\"text\":\"hi\"}"));
        }

        [Fact]
        public void AppliedResultReplacesThePageButKeepsTheSceneIdentity()
        {
            var core = new TemplateSceneCore();
            var oldPageUuid = Guid.NewGuid();
            var old = new SceneData { Uuid = Guid.NewGuid(), Name = "Scene 1", OrderNumber = 2, Thumbnail = "t.jpg", Page = new PageData { Uuid = oldPageUuid, Name = "Page 1" } };
            var playList = new PlayListData { Width = 1080, Height = 1920 };
            playList.SceneItems.Add(old);

            // Both widgets share ZOrder 7, so the renumbering can be checked after the
            // replacement.
            var container = new WidgetContainerData { Uuid = Guid.NewGuid() };
            container.Contents.Widgets.Add(new WidgetData { ZOrder = 7 });
            container.Contents.Widgets.Add(new WidgetData { ZOrder = 7 });
            var imported = new SceneData { Uuid = Guid.NewGuid(), Name = "AI", Duration = 5000, PolotnoDesignWidth = 1000, PolotnoDesignHeight = 500, Page = new PageData { Uuid = Guid.NewGuid() } };
            imported.Page.WidgetContainers.Add(container);

            Assert.True(core.ReplacePageContent(playList, 0, imported));

            var now = playList.SceneItems[0];
            // A copy is inserted, not the imported object itself.
            Assert.NotSame(imported, now);
            // Identity comes from the old scene and page: Uuid, Name, OrderNumber, Thumbnail, the
            // page Uuid and the page Name.
            Assert.Equal((old.Uuid, "Scene 1", 2, "t.jpg"), (now.Uuid, now.Name, now.OrderNumber.Value, now.Thumbnail));
            Assert.Equal((oldPageUuid, "Page 1"), (now.Page.Uuid, now.Page.Name));
            // Content comes from the import, including its duration and Polotno design size.
            Assert.Equal((5000L, 1000), (now.Duration.Value, now.PolotnoDesignWidth.Value));
            var widgets = now.Page.WidgetContainers[0].Contents.Widgets;
            // By default the container and every widget get new Uuids, so repeated imports do not
            // share ids with their source.
            Assert.NotEqual(container.Uuid, now.Page.WidgetContainers[0].Uuid);
            Assert.DoesNotContain(widgets, w => container.Contents.Widgets.Any(o => o.Uuid == w.Uuid));
            // The duplicate ZOrder 7 values are renumbered 1, 2 in list order.
            Assert.Equal(new[] { 1, 2 }, widgets.Select(w => w.ZOrder));

            // Kept ids when asked; nothing changes on a bad index or an empty import.
            Assert.True(core.ReplacePageContent(playList, 0, imported, regenerateWidgetUuids: false));
            Assert.Equal(container.Uuid, playList.SceneItems[0].Page.WidgetContainers[0].Uuid);
            var before = playList.SceneItems[0];
            // Index 1 is out of range for a one-scene playlist.
            Assert.False(core.ReplacePageContent(playList, 1, imported));
            // A scene without a page counts as an empty import and is refused.
            Assert.False(core.ReplacePageContent(playList, 0, new SceneData()));
            // The failed calls leave the same scene object in place.
            Assert.Same(before, playList.SceneItems[0]);
        }
    }
}
