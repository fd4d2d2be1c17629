/*
 * Runs the page repository against a fresh database built at version 11 in a temporary app-data
 * folder, one per test instance, and removes that folder on dispose. The first test follows one
 * page through insert, update, listing by kind and deletion. The second seeds four rows and checks
 * the narrower status statements and the row counts they return.
 */
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.AiBeautify
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class AiBeautifyPageRepositoryTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly AiBeautifyPageRepository _repo;

        public AiBeautifyPageRepositoryTests()
        {
            _repo = new AiBeautifyPageRepository(TempAppData.NewDbAtVersion11(_appData));
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Builds a row under play list "pl" with CanRevertToOriginal 1, so each test varies only
        /// page, status, kind, task id, image hash and notify state.
        /// </summary>
        private static AiBeautifyPageEntity Row(string page, BeautifyStatus status, AiPageFeatureKind kind = AiPageFeatureKind.Beautify,
            string taskId = null, string md5 = null, AiNotifyState notify = AiNotifyState.None) => new()
        {
            PlayListUuid = "pl",
            PageUuid = page,
            Kind = kind,
            TaskId = taskId,
            BeautifyStatus = status,
            CanRevertToOriginal = 1,
            PageImageMd5 = md5,
            AiNotifyState = notify,
        };

        [Fact]
        public void Upsert_InsertsThenUpdates_KeepingCreatedTimeAndState_AndListsByPlayList()
        {
            var first = Row("a", BeautifyStatus.Running, taskId: "t1");
            first.CreatedTime = new DateTime(2024, 1, 2, 3, 4, 5);
            Assert.True(_repo.Upsert(first));
            // A second kind for the same page is a separate row, because the key joins play list,
            // page and kind value: pl_a_0 for Beautify, pl_a_1 for Resize.
            Assert.True(_repo.Upsert(Row("a", BeautifyStatus.Ready, AiPageFeatureKind.Resize)));

            var again = Row("a", BeautifyStatus.Ready, md5: "abc");
            // The State 0 sent on this update reads back as 1, and CreatedTime stays as first
            // written.
            again.State = 0;
            Assert.True(_repo.Upsert(again));

            var row = _repo.Get("pl", "a");
            Assert.Equal("pl_a_0", row.PlayListUuid_PageUuid);
            Assert.Equal((BeautifyStatus.Ready, "abc", 1, new DateTime(2024, 1, 2, 3, 4, 5)), (row.BeautifyStatus, row.PageImageMd5, row.State, row.CreatedTime));
            // Without a kind, listing returns the rows of both kinds.
            Assert.Equal(2, _repo.ListByPlayList("pl").Count());
            Assert.Equal("pl_a_1", Assert.Single(_repo.ListByPlayList("pl", AiPageFeatureKind.Resize)).PlayListUuid_PageUuid);

            Assert.True(_repo.Delete("pl", "a", AiPageFeatureKind.Resize));
            Assert.Null(_repo.Get("pl", "a", AiPageFeatureKind.Resize));
            Assert.True(_repo.DeleteByPlayList("pl"));
            Assert.Empty(_repo.ListByPlayList("pl"));
        }

        [Fact]
        public void StateSql_MarksReadRestoresCancelledMarksAllAndCounts()
        {
            _repo.Upsert(Row("a", BeautifyStatus.Running, taskId: "t1", md5: "m1", notify: AiNotifyState.FailedUnread));
            _repo.Upsert(Row("b", BeautifyStatus.Downloading, taskId: "t2", md5: "m1"));
            _repo.Upsert(Row("c", BeautifyStatus.Failed, md5: "m1"));
            _repo.Upsert(Row("d", BeautifyStatus.Running, AiPageFeatureKind.Resize));

            // Only Beautify rows that are Running or Downloading come back; the Failed row c and
            // the Resize row d are left out.
            Assert.Equal(new[] { "a", "b" }, _repo.ListPersistedRunningBeautify().Select(r => r.PageUuid).Order());
            // The hash match ignores surrounding spaces and letter case, so " M1 " finds the three
            // rows stored with m1.
            Assert.Equal(3, _repo.CountByPageImageMd5(" M1 "));

            Assert.Equal(1, _repo.MarkAiNotifyRead("pl", "a"));
            // Only an unread state is changed, so the second call affects no rows.
            Assert.Equal(0, _repo.MarkAiNotifyRead("pl", "a"));
            Assert.Equal(AiNotifyState.Read, _repo.Get("pl", "a").AiNotifyState);

            // The stored task id must match. Afterwards the row is Ready, its task id is cleared
            // and CanRevertToOriginal takes the passed value.
            Assert.Equal(0, _repo.RestoreCancelledToReady("pl", "b", "other-task", 0));
            Assert.Equal(1, _repo.RestoreCancelledToReady("pl", "b", "t2", 0));
            var b = _repo.Get("pl", "b");
            Assert.Equal((BeautifyStatus.Ready, null, 0), (b.BeautifyStatus, b.TaskId, b.CanRevertToOriginal));

            // Three rows are affected, and the Resize row keeps CanRevertToOriginal 1.
            Assert.Equal(3, _repo.MarkAllByPlayList("pl"));
            Assert.Equal(1, _repo.Get("pl", "d", AiPageFeatureKind.Resize).CanRevertToOriginal);
        }
    }
}
