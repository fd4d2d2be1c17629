/*
 * Checks the executor's rules for refused, failed, cancelled and resumed beautify tasks, each
 * against a fresh AiBeautifyRig. Refusals before the cloud submit must leave no row, send no
 * submit request and free the slot. Cloud and localize failures keep a row with its task id, so a
 * later submit, retry or resume reuses the finished task instead of submitting again. A cancel
 * during the wait deletes the cloud task and restores the page's previous Ready state.
 */
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using CloudPlatform.Standin;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Bll.AiBeautify
{
    [Collection(LocalDbCollection.Name)]
    public class AiBeautifyTaskRuleTests
    {
        /// <summary>
        /// Path of the submit request; tests count requests on it to prove whether a task was
        /// created.
        /// </summary>
        private const string Submit = "v1/web-backend-service/aigc/beautify";

        [Fact]
        public async Task Submit_IsRefusedWithoutRowOrCloudTask_WhenBusyEmptyPathlessOrUploadFails()
        {
            using var rig = new AiBeautifyRig();
            // Holding the slot first makes the next submit find it busy; it is released before the
            // other cases so only the first one sees that.
            Assert.True(rig.Slot.TryAcquire());
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "busy", AiBeautifyRig.Text("a")));
            rig.Slot.Release();
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "empty"));
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pathless", new AiBeautifySubmitNode { Kind = "image" }));
            rig.Cloud.Map("PUT", "oss/*", _ => CloudResponse.Json(500, new { }));
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "upload", rig.Image("a.png")));

            // The busy case gives error code 60012 and the other three give -999.
            Assert.Equal(new (string, int?)[] { ("busy", 60012), ("empty", -999), ("pathless", -999), ("upload", -999) },
                rig.Terminal().Select(e => (e.PageUuid, e.ErrorCode)));
            Assert.All(rig.Terminal(), e => Assert.Equal(AiBeautifyTaskProgressKind.Failed, e.Kind));
            Assert.Empty(rig.Repo.ListByPlayList("pl"));
            Assert.DoesNotContain(rig.Cloud.Requests, r => r.Path == Submit);
            Assert.False(rig.Slot.IsHeld);
        }

        [Fact]
        public async Task CloudFailure_KeepsAFailedRowWithItsTask_WhichTheNextSubmitAdoptsOnceDone_AndVersionTooLowDropsTheRow()
        {
            using var rig = new AiBeautifyRig();
            rig.Cloud.BeautifyErrorCode = 13301;
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", AiBeautifyRig.Text("a")));
            var failed = rig.Repo.Get("pl", "pg");
            Assert.Equal((BeautifyStatus.Failed, AiNotifyState.FailedUnread), (failed.BeautifyStatus, failed.AiNotifyState));
            Assert.Equal(13301, rig.Terminal().Last().ErrorCode);

            rig.Cloud.BeautifyErrorCode = null;
            // The second submit for the same page expects Ready with the same TaskId and still
            // only one submit request, so the task from the failed row is adopted rather than
            // submitted again.
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", AiBeautifyRig.Text("a")));
            var adopted = rig.Repo.Get("pl", "pg");
            Assert.Equal((BeautifyStatus.Ready, failed.TaskId), (adopted.BeautifyStatus, adopted.TaskId));
            Assert.Single(rig.Cloud.Requests, r => r.Path == Submit);

            // With code 60009 the new page's row is removed and a DELETE goes to the history
            // route.
            rig.Cloud.BeautifyErrorCode = 60009;
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "old", AiBeautifyRig.Text("b")));
            Assert.Null(rig.Repo.Get("pl", "old"));
            Assert.Equal(60009, rig.Terminal().Last().ErrorCode);
            Assert.Contains(rig.Cloud.Requests, r => r.Method == "DELETE" && r.Path.StartsWith("v1/web-backend-service/aigc/history/"));
        }

        [Fact]
        public async Task Cancel_DuringTheWait_DeletesTheCloudTask_AndRestoresThePreviousReadyPage()
        {
            using var rig = new AiBeautifyRig();
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", AiBeautifyRig.Text("first")));
            rig.Commands.MarkAllSavedOrPublished("pl");
            // Every history status query now answers status 2 for the id in its ids parameter;
            // with this mapping the second run stays Running long enough to be cancelled.
            rig.Cloud.Map("GET", "v1/web-backend-service/aigc/history/status", r =>
                CloudResponse.Ok(new { data = new { value = new[] { new { id = long.Parse(r.Query["ids"]), status = 2 } } } }));

            // Not awaited yet: the loop polls the row every 20 ms until the run reaches Running.
            var run = rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", AiBeautifyRig.Text("second")));
            while (rig.Repo.Get("pl", "pg").BeautifyStatus != BeautifyStatus.Running)
                await Task.Delay(20);
            var hid = rig.Repo.Get("pl", "pg").TaskId;
            Assert.True(rig.Executor.IsRunningInProcess("pl", "pg"));
            await rig.Executor.CancelAsync("pl", "pg");
            // Awaiting the run after the cancel lets the submit unwind fully before the
            // assertions.
            await run;

            var row = rig.Repo.Get("pl", "pg");
            // The page returns to the earlier Ready result with no task id, and
            // CanRevertToOriginal stays 0 from the MarkAllSavedOrPublished call before the second
            // run.
            Assert.Equal((BeautifyStatus.Ready, null, 0), (row.BeautifyStatus, row.TaskId, row.CanRevertToOriginal));
            Assert.Contains(rig.Cloud.Requests, r => r.Method == "DELETE" && r.Path == "v1/web-backend-service/aigc/history/" + hid);
            Assert.Equal(AiBeautifyTaskProgressKind.Cancelled, rig.Terminal().Last().Kind);
            Assert.False(rig.Slot.IsHeld);
            Assert.False(rig.Executor.IsRunningInProcess("pl", "pg"));
        }

        [Fact]
        public async Task LocalizeFailure_IsRetriedFromTheTask_ResumeFollowsPersistedTasks_AndDropsRowsWithoutOne()
        {
            using var rig = new AiBeautifyRig();
            var gone = true;
            // OSS GETs answer 404 while gone is true, so localizing the result's image fails;
            // after that they serve the stored object, keyed by the path after "oss/".
            rig.Cloud.Map("GET", "oss/*", r =>
            {
                lock (rig.Cloud.OssObjects)
                    return gone ? CloudResponse.Json(404, new { }) : new CloudResponse { Body = rig.Cloud.OssObjects[r.Path[4..]] };
            });
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", rig.Image("a.png")));
            var failed = rig.Repo.Get("pl", "pg");
            Assert.Equal((BeautifyStatus.LocalizeFailed, AiNotifyState.FailedUnread), (failed.BeautifyStatus, failed.AiNotifyState));
            // A localize failure gives code -997 and writes no index.html.
            Assert.Equal(-997, rig.Terminal().Last().ErrorCode);
            Assert.False(File.Exists(rig.Store.IndexHtmlPath("pl", "pg")));

            gone = false;
            // The retry localizes again from the kept task; a second call returns false once the
            // page is Ready.
            Assert.True(await rig.Executor.RetryLocalizeAsync("pl", "pg"));
            Assert.Equal((BeautifyStatus.Ready, failed.TaskId), (rig.Repo.Get("pl", "pg").BeautifyStatus, rig.Repo.Get("pl", "pg").TaskId));
            Assert.False(await rig.Executor.RetryLocalizeAsync("pl", "pg"));

            // A Running row pointing at the finished task, and a Downloading row whose task id
            // matches no cloud task.
            rig.Row("pl", "resumed", BeautifyStatus.Running, failed.TaskId);
            rig.Row("pl", "lost", BeautifyStatus.Downloading, "not-a-task");
            // Resume finishes the valid task, drops the row with the unknown task, and returns
            // false for pg, which is already Ready.
            Assert.True(await rig.Executor.ResumeByTaskIdAsync("pl", "resumed"));
            Assert.False(await rig.Executor.ResumeByTaskIdAsync("pl", "lost"));
            Assert.False(await rig.Executor.ResumeByTaskIdAsync("pl", "pg"));

            Assert.Equal(BeautifyStatus.Ready, rig.Repo.Get("pl", "resumed").BeautifyStatus);
            Assert.True(File.Exists(rig.Store.IndexHtmlPath("pl", "resumed")));
            Assert.Null(rig.Repo.Get("pl", "lost"));
            // Across all of this, only the first submit reached the cloud.
            Assert.Single(rig.Cloud.Requests, r => r.Path == Submit);
        }
    }
}
