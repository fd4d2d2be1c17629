/*
 * Integration tests that drive the playlist and schedule managers and the playlist, relation and
 * media-store data-access classes against a real database. Each test gets its own temp app-data
 * folder holding a version-11 database, created in the constructor and disposed afterwards. The
 * collection attribute keeps these tests from running in parallel with the other tests in that
 * collection. Helpers build a one-page playlist, insert schedule-to-playlist relation rows and
 * build a device model that carries the long-screen flag.
 */
using System.Collections.ObjectModel;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Core.Program;
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Entity;
using Brireria.Base.Utils.Models;
using brireria.Core.Device.Model.Device;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Core.Storage
{
    /// <summary>
    /// Playlists, schedules and the media store in the program's own SQLite database (upgraded to
    /// version 11 in a temp app-data folder), through the managers and data-access classes.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PlayListStorageTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test starts with a new folder
        /// and an empty database.
        /// </summary>
        private readonly TempAppData _appData = new();

        public PlayListStorageTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// The manager is a process-wide singleton. It sees the per-test database only because the
        /// database is recreated under it before each test.
        /// </summary>
        private static PlayListManager Playlists => PlayListManager.Instance;

        /// <summary>
        /// Builds a playlist with one DURATION page of pageMs holding a single 5000 ms picture
        /// widget. The JT type uses the JtPlayListData subtype with JTProgramId 7, so the
        /// round-trip can check that both the subtype and the id survive storage.
        /// </summary>
        private static PlayListData Playlist(string uuid, ProgramType type = ProgramType.Common, long pageMs = 10000)
        {
            PlayListData playList = type == ProgramType.JtProgram
                ? new JtPlayListData { JTProgramId = 7 }
                : new PlayListData();
            playList.Uuid = uuid;
            playList.Name = "N-" + uuid;
            playList.Width = 1920;
            playList.Height = 1080;
            playList.ProgramType = type;
            playList.DesktopCreatetime = DateTime.Now;
            // The tests expect TotalDuration to equal this page duration and not the widget's:
            // pageMs 12000 gives 12000 even though the widget lasts 5000.
            var page = new SceneData { Name = "page", Rules = "DURATION", Duration = pageMs, Page = new PageData() };
            page.Page.Widgets.Add(new WidgetData { Type = "PICTURE", Duration = 5000, Name = "pic" });
            playList.SceneItems.Add(page);
            return playList;
        }

        [Fact]
        public void PlaylistIsSavedReadChangedAndDeleted()
        {
            var jt = Playlist("jt-1", ProgramType.JtProgram, pageMs: 12000);
            Assert.True(Playlists.AddPlayList(jt));
            // The computed total duration is written to its column and synced back.
            Assert.Equal(12000, jt.TotalDuration);

            var back = Playlists.QueryPlayList("jt-1");
            // Reading the playlist back yields the JT subtype again, so the stored row must carry
            // enough to rebuild the right class.
            var backJt = Assert.IsType<JtPlayListData>(back);
            Assert.Equal((7, "N-jt-1", 12000L), (backJt.JTProgramId, back.Name, back.TotalDuration));
            Assert.Equal("pic", Assert.Single(Assert.Single(back.SceneItems).Page.Widgets).Name);

            back.Name = "renamed";
            back.SceneItems[0].Duration = 20000;
            // Modify recomputes the total from the edited page, so TotalDuration moves from 12000
            // to 20000 on the passed object.
            Assert.True(Playlists.ModifyPlayList(back));
            Assert.Equal(20000, back.TotalDuration);
            // Both values are read from fresh queries, which proves they were stored and not only
            // set on the in-memory object.
            Assert.Equal(("renamed", 20000L), (Playlists.QueryPlayList("jt-1").Name, Playlists.QueryPlayList("jt-1").TotalDuration));

            Assert.True(Playlists.DeletePlayList("jt-1"));
            Assert.Null(Playlists.QueryPlayList("jt-1"));
            // Modifying a deleted playlist returns false instead of inserting it again.
            Assert.False(Playlists.ModifyPlayList(back));
        }

        [Fact]
        public void ListsFilterByProgramTypeAndTheMetaListPutsTheLatestChangeFirst()
        {
            var first = Playlist("p-1", pageMs: 4000);
            var second = Playlist("p-2", pageMs: 6000);
            Assert.True(Playlists.AddPlayList(first));
            Assert.True(Playlists.AddPlayList(second));
            Assert.True(Playlists.AddPlayList(Playlist("jt-1", ProgramType.JtProgram)));
            // The pause makes p-1's modification time later than p-2's insertion, so the meta-list
            // order below depends on the change and not on the timing.
            Thread.Sleep(20);
            Assert.True(Playlists.ModifyPlayList(first));

            // The unfiltered query returns every program type: two common playlists and one JT
            // playlist.
            Assert.Equal(3, Playlists.QueryPlayLists().Count);
            // The by-type result is sorted before comparing because only its contents are asserted
            // here, not its order.
            Assert.Equal(new[] { "p-1", "p-2" },
                Playlists.QueryPlayListsByProgramType(ProgramType.Common).Select(p => p.Uuid).OrderBy(u => u));

            var meta = Playlists.QueryPlayListMetaList(ProgramType.Common);
            // Not sorted: p-1 was modified last, so it must come first.
            Assert.Equal(new[] { "p-1", "p-2" }, meta.Select(p => p.Uuid));
            // Meta rows carry the columns only: the duration column, no pages.
            Assert.Equal(new[] { 4000L, 6000L }, meta.Select(p => p.TotalDuration));
            Assert.All(meta, p => Assert.Empty(p.SceneItems));
            Assert.Equal("jt-1", Assert.Single(Playlists.QueryPlayListMetaList(ProgramType.JtProgram)).Uuid);
        }

        [Fact]
        public void DeviceKeepsOneRelatedProgram()
        {
            Assert.Null(Playlists.QueryDeviceRelatedProgram("SN1"));

            // The second call for the same serial number replaces the stored program and type
            // rather than adding a second row.
            Assert.True(Playlists.UpdateDeviceRelatedProgram("SN1", "p-1"));
            Assert.True(Playlists.UpdateDeviceRelatedProgram("SN1", "p-2", 1));

            var related = Playlists.QueryDeviceRelatedProgram("SN1");
            Assert.Equal(("p-2", 1), (related.ProgramId, related.Programtype));
            // Relations are keyed by serial number, so SN2 stays empty.
            Assert.Null(Playlists.QueryDeviceRelatedProgram("SN2"));
        }

        [Fact]
        public void BackfillPicksPendingRowsAndWritesEachOnce()
        {
            // Rows are inserted through the data-access class directly, bypassing the manager.
            // Neither TotalDuration nor JTProgramId is filled, so all three rows count as pending.
            var access = new PlaylistDataAccess();
            foreach (var (uuid, type) in new[] { ("a", ProgramType.Common), ("b", ProgramType.JtProgram), ("c", ProgramType.Common) })
            {
                Assert.NotNull(access.Insert(new PlaylistEntity { Uuid = uuid, Name = uuid, ProgramType = type, PlaylistJson = "{}" }));
            }

            Assert.Equal(3, access.CountPendingTotalDurationBackfill());
            // The batch size caps the fetch: 2 of the 3 pending rows.
            Assert.Equal(2, access.FetchPendingTotalDurationBatch(2).Count);
            Assert.Equal(1, access.UpdateTotalDuration("a", 3000));
            // The -1 guard: a filled row and an unknown row are both left alone.
            Assert.Equal(0, access.UpdateTotalDuration("a", 9999));
            Assert.Equal(0, access.UpdateTotalDuration("zz", 1));
            Assert.Equal(3000, access.SelectByPrimaryKey("a").TotalDuration);
            // Filling "a" drops the pending count from 3 to 2.
            Assert.Equal(2, access.CountPendingTotalDurationBackfill());

            // Only JT programs wait for a JTProgramId.
            Assert.Equal(1, access.CountPendingJtProgramIdBackfill());
            var row = Assert.Single(access.FetchPendingJtProgramIdBatch(10));
            Assert.Equal(("b", ProgramType.JtProgram, "{}"), (row.Uuid, row.ProgramType, row.PlaylistJson));
            Assert.Equal(1, access.UpdateJtProgramId("b", 5));
            // The id is already set, so a second write affects no rows.
            Assert.Equal(0, access.UpdateJtProgramId("b", 6));
            Assert.Equal(0, access.CountPendingJtProgramIdBackfill());
        }

        /// <summary>
        /// Inserts a relation row directly. The cron and all-day values are fixed, and the schedule
        /// test checks them after loading.
        /// </summary>
        private static void Relate(string uuid, string schedule, string playlist, int priority) =>
            Assert.NotNull(new Schedule2PlaylistDataAccess().Insert(new Schedule2PlaylistEntity
            {
                Uuid = uuid, ScheduleUuid = schedule, PlaylistUuid = playlist, ConstraintPriority = priority,
                ConstraintCron = "0 0 0 ? * 1,2,3", ConstraintIsCheckAllDay = 1
            }));

        /// <summary>
        /// Only the LongScreen flag under SFConfig's screen config varies. The tests show it
        /// deciding IsSuperWideScreen on the returned playlists.
        /// </summary>
        private static DeviceModel Device(bool longScreen) => new()
        {
            Sn = "SN1",
            SFConfig = new SupportedFunctionConfig
            {
                ConfigInfo = new SupportedFunctionConfig.FunctionConfigInfo
                {
                    ScreenConfig = new SupportedFunctionConfig.ScreenConfigInfo { LongScreen = longScreen }
                }
            }
        };

        [Fact]
        public void SchedulePlaylistsComeFromTheStoredRelations()
        {
            Assert.True(Playlists.AddPlayList(Playlist("p-1")));
            Assert.True(Playlists.AddPlayList(Playlist("p-2")));
            // Three relations belong to s-1, and two of them point at p-1. r-4 belongs to s-2 and
            // must not be loaded.
            Relate("r-1", "s-1", "p-1", 1);
            Relate("r-2", "s-1", "p-2", 2);
            Relate("r-3", "s-1", "p-1", 3);
            Relate("r-4", "s-2", "p-2", 1);

            // The stale relation list of the model is replaced by the stored one.
            var schedule = new ScheduleData { Uuid = "s-1", RelationList = new ObservableCollection<Schedule2Playlist> { new() { PlaylistUuid = "gone" } } };
            Assert.True(NormalSingleton<ScheduleListManager>.Instance.GetPlaylistByScheduleModel(schedule, Device(longScreen: true), out var playLists));

            // The stale "gone" entry is dropped and r-4 is excluded, leaving exactly s-1's three
            // stored relations.
            Assert.Equal(new[] { "r-1", "r-2", "r-3" }, schedule.RelationList.Select(r => r.Uuid).OrderBy(u => u));
            var relation = schedule.RelationList.Single(r => r.Uuid == "r-2");
            // The all-day flag stored as 1 comes back as true.
            Assert.Equal((2, "0 0 0 ? * 1,2,3", true), (relation.ConstraintPriority, relation.ConstraintCron, relation.ConstraintIsCheckAllDay));
            // A playlist used by several relations is loaded once; the device decides the super-wide flag.
            Assert.Equal(new[] { "p-1", "p-2" }, playLists.Select(p => p.Uuid).OrderBy(u => u));
            Assert.All(playLists, p => Assert.True(p.IsSuperWideScreen));
        }

        [Fact]
        public void ScheduleLookupRules()
        {
            var manager = NormalSingleton<ScheduleListManager>.Instance;
            Assert.True(Playlists.AddPlayList(Playlist("p-1")));
            Relate("r-1", "s-1", "p-1", 1);
            // "deleted" is never added as a playlist, so this relation points at nothing.
            Relate("r-2", "s-1", "deleted", 1);

            // A relation whose playlist no longer exists fails the whole lookup.
            Assert.False(manager.GetPlaylistByScheduleModel(new ScheduleData { Uuid = "s-1" }, Device(false), out var missing));
            // On failure the out list is null, not empty.
            Assert.Null(missing);

            // A schedule without relations yields an empty list; a device without the capability is not super-wide.
            Assert.True(manager.GetPlaylistByScheduleModel(new ScheduleData { Uuid = "s-empty" }, Device(false), out var none));
            Assert.Empty(none);

            Relate("r-3", "s-3", "p-1", 1);
            // A null device is accepted and treated as not super-wide.
            Assert.True(manager.GetPlaylistByScheduleModel(new ScheduleData { Uuid = "s-3" }, null, out var one));
            Assert.False(Assert.Single(one).IsSuperWideScreen);

            // A null schedule returns false.
            Assert.False(manager.GetPlaylistByScheduleModel(null, Device(false), out _));
        }

        [Fact]
        public void MediaStoreAddsThenUpdatesByUuid()
        {
            var access = new MediaStoreDataAccess();
            var media = new MediaStoreEntity { Uuid = "m-1", Name = "a.png", MediaType = "PICTURE", FilePath = "/x/a.png", Md5 = "aa", FileSize = 10 };

            Assert.True(access.AddOrUpdate(media));
            media.Name = "b.png";
            media.FileSize = 20;
            // The second call reuses the same Uuid, so it updates the row: Single proves there is
            // still one entity, and the unchanged Md5 is kept.
            Assert.True(access.AddOrUpdate(media));

            var stored = Assert.Single(access.Entities);
            Assert.Equal(("b.png", 20L, "aa"), (stored.Name, stored.FileSize, stored.Md5));
        }
    }
}
