using System.Reflection;
using BLL.Program;
using Brireria.Core.Program;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Bll.Program
{
    /// <summary>
    /// The start-up backfill of the Playlist columns that DB steps 6→7 and 7→8 add with -1, in the
    /// program's own SQLite database (temp app-data folder).
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PlaylistBackfillTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public PlaylistBackfillTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
            // The services keep the database path they were first made with.
            foreach (var service in new[] { typeof(PlaylistDurationBackfillService), typeof(PlaylistJtProgramIdBackfillService) })
            {
                service.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            }
        }

        public void Dispose() => _appData.Dispose();

        private static PlayListData Playlist(PlayListData playList, string uuid, ProgramType type, long pageMs)
        {
            playList.Uuid = uuid;
            playList.Name = uuid;
            playList.ProgramType = type;
            playList.SceneItems.Add(new SceneData { Name = "page", Rules = "DURATION", Duration = pageMs, Page = new PageData() });
            return playList;
        }

        [Fact]
        public void RowsOfAnOlderDatabaseGetTheirDurationAndJtProgramId()
        {
            Assert.True(PlayListManager.Instance.AddPlayList(Playlist(new PlayListData(), "common", ProgramType.Common, 8000)));
            Assert.True(PlayListManager.Instance.AddPlayList(Playlist(new JtPlayListData { JTProgramId = 5 }, "jt", ProgramType.JtProgram, 3000)));
            var access = new PlaylistDataAccess();
            // What the upgrade leaves in rows written before the columns existed.
            Assert.Equal(2, access.ExecuteWriteSql("UPDATE Playlist SET TotalDuration = -1, JTProgramId = -1;"));
            Assert.True(PlaylistColumnBackfillService.NeedBackfill());

            // Its result also covers the done marker, which SharePreference saves through
            // TaskAsyncHelper (a WPF dispatcher type that does not load here), so it is not checked.
            PlaylistColumnBackfillService.Run();

            Assert.False(PlaylistColumnBackfillService.NeedBackfill());
            var rows = access.QueryBySql<(string Uuid, long TotalDuration, int JTProgramId)>(
                "SELECT Uuid, TotalDuration, JTProgramId FROM Playlist ORDER BY Uuid;").ToList();
            // Only JT programs take the id from their JSON; the common row keeps -1.
            Assert.Equal(new[] { ("common", 8000L, -1), ("jt", 3000L, 5) }, rows);
        }

        [Fact]
        public void UnreadableRowsAreSkippedAndLeftPendingWithoutLoopingForever()
        {
            Assert.True(PlayListManager.Instance.AddPlayList(Playlist(new JtPlayListData { JTProgramId = 5 }, "jt", ProgramType.JtProgram, 3000)));
            var access = new PlaylistDataAccess();
            Assert.Equal(1, access.ExecuteWriteSql("UPDATE Playlist SET TotalDuration = -1, JTProgramId = -1, PlaylistJson = '{\"SceneItems\": 5';"));

            Assert.False(PlaylistDurationBackfillService.Instance.Run());
            Assert.False(PlaylistJtProgramIdBackfillService.Instance.Run());
            Assert.True(PlaylistColumnBackfillService.NeedBackfill());

            // Blank JSON is a program of 0 ms; a missing or too small id becomes 1.
            Assert.Equal((true, 0L), (PlaylistDurationBackfillService.TryComputeDurationMs(" ", ProgramType.Common, out var ms), ms));
            Assert.Equal((true, 1), (PlaylistJtProgramIdBackfillService.TryExtractJtProgramId("{\"JTProgramId\": 0}", out var id), id));
            Assert.Equal((true, 1), (PlaylistJtProgramIdBackfillService.TryExtractJtProgramId("", out id), id));
        }

        [Fact]
        public void AValidRowBehindAFullBatchOfUnreadableOnesIsStillBackfilled()
        {
            for (var i = 0; i < PlaylistJtProgramIdBackfillService.BatchSize; i++)
            {
                Assert.True(PlayListManager.Instance.AddPlayList(Playlist(new JtPlayListData { JTProgramId = 5 }, "bad" + i, ProgramType.JtProgram, 3000)));
            }
            Assert.True(PlayListManager.Instance.AddPlayList(Playlist(new JtPlayListData { JTProgramId = 5 }, "jt", ProgramType.JtProgram, 3000)));
            var access = new PlaylistDataAccess();
            access.ExecuteWriteSql("UPDATE Playlist SET TotalDuration = -1, JTProgramId = -1;");
            access.ExecuteWriteSql("UPDATE Playlist SET PlaylistJson = '{\"SceneItems\": 5' WHERE Uuid LIKE 'bad%';");

            // The unreadable rows stay pending, so neither run completes; the readable one is filled.
            Assert.False(PlaylistDurationBackfillService.Instance.Run());
            Assert.False(PlaylistJtProgramIdBackfillService.Instance.Run());
            Assert.Equal((3000L, 5), access.QueryBySql<(long TotalDuration, int JTProgramId)>(
                "SELECT TotalDuration, JTProgramId FROM Playlist WHERE Uuid = 'jt';").Single());
        }
    }
}
