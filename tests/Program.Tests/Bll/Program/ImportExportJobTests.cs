/*
 * Runs the batch playlist export, the schedule export and the batch import end to end against a
 * fresh program database, using plain folders as the U disk. Stored builds a one-page playlist
 * with a thumbnail and saves it through PlayListService. The export writes a nova package whose
 * Base64 command.json Command reads back. The import test deletes the originals, so everything it
 * checks must come from the package.
 */
using BLL.Program;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Config;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Bll.Program
{
    /// <summary>
    /// Playlists and schedules exported to a folder (a U disk's nova package) and imported from it,
    /// with the program's own database and thumbnails in a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class ImportExportJobTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public ImportExportJobTests()
        {
            // Each test instance gets a new database, so playlists stored by one test never show
            // up in another.
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Directory.CreateDirectory does not fail on an existing folder, so this creates or reuses
        /// the subfolder and returns its full path.
        /// </summary>
        private string Disk(string name) => Directory.CreateDirectory(Path.Combine(_appData.Folder, name)).FullName;

        /// <summary>A stored playlist with one picture page and that page's thumbnail.</summary>
        private PlayListData Stored(string uuid, string name, string picture)
        {
            // The picture's media file sits under a src folder and is created with the playlist's
            // name as its content, which later assertions read back to tell the copies apart.
            var playList = PlayList(uuid, name, Scene("Page1", 5000, Container(Layout("0", "0", "100", "100"),
                Picture(MediaFile(Path.Combine(_appData.Folder, "src"), picture, name), picture))));
            // The thumbnail is named after the first scene's uuid, the name the exported entry's
            // ThumbnailName is later checked against; its text identifies the copy.
            File.WriteAllText(CommonFolderHelper.GetThumbnailPath($"{playList.SceneItems[0].Uuid}.jpg", uuid), "thumb-" + name);
            Assert.True(PlayListService.Instance.AddPlayList(playList));
            // The playlist is read back from the service so callers work with the stored data
            // rather than the sample object.
            return PlayListService.Instance.GetPlayListDataByUuid(uuid);
        }

        private static USBProgramJsonModel Command(string disk) =>
            FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(Path.Combine(disk, "nova", "command.json"));

        [Fact]
        public void PlaylistsAreExportedInABatchAndTheDiskSetToPlay()
        {
            var disk = Disk("udisk");
            var progress = new List<(int Index, int Total, int Percent)>();

            // The progress callback receives the item index, the item count and a percent.
            var result = BatchPlayListExportBLL.Export(new[] { Stored("p-1", "Shop", "a.png"), Stored("p-2", "Menu", "b.png") },
                Screen(), disk, (i, n, pct) => progress.Add((i, n, pct)), CancellationToken.None);

            Assert.Equal((BatchImportExportOutcome.Success, 2, 2), (result.Outcome, result.CompletedCount, result.TotalCount));
            // Progress starts at item 0 with 0 % and ends at 2 of 2 with 100 %.
            Assert.Equal((0, 2, 0), progress[0]);
            Assert.Equal((2, 2, 100), progress[^1]);
            // Comparing against the sorted sequence shows the percentages never go down.
            Assert.Equal(progress.Select(p => p.Percent).OrderBy(p => p), progress.Select(p => p.Percent));

            // Each program has its folder with the playlist file and thumbnail; media are shared.
            var entries = Command(disk).ProgramInfos;
            Assert.Equal(new[] { ("Shop", "1.0", true), ("Menu", "1.0", true) }, entries.Select(e => (e.Name, e.Version, e.IsImport)));
            var shop = Path.Combine(disk, "nova", "program", "Shop");
            // The entry's identifier is the MD5 of the exported playlist file.
            Assert.Equal(FileManager.GetMD5WithFilePath(Path.Combine(shop, "playlist0.json")), entries[0].Identifier);
            Assert.Equal("thumb-Shop", File.ReadAllText(Path.Combine(shop, entries[0].ThumbnailName)));
            // Both pictures land in one shared nova/media folder under their file names, and their
            // text tells them apart.
            Assert.Equal(("Shop", "Menu"), (File.ReadAllText(Path.Combine(disk, "nova", "media", "a.png")), File.ReadAllText(Path.Combine(disk, "nova", "media", "b.png"))));

            // Plug-and-play with copy mode and a password: every entry is imported and overrides,
            // and the first one is the one that plays.
            Assert.True(PlayListExportBLL.SetUDiskPlayCommandFile(Path.Combine(disk, "nova", "command.json"), true, true, "1234"));
            var command = Command(disk);
            Assert.Equal(new[] { (true, true, true), (false, true, true) }, command.ProgramInfos.Select(e => (e.IsPlay, e.IsImport, e.IsOverride)));
            // The given password is stored with the user name admin in the single authentication
            // entry.
            Assert.Equal(("admin", "1234"), (command.AuthenticUserInfos.Single().UserName, command.AuthenticUserInfos.Single().PassWord));
        }

        [Fact]
        public void ScheduleIsExportedWithTheProgramsOfItsItems()
        {
            Stored("p-1", "Shop", "a.png");
            Stored("p-2", "Menu", "b.png");
            var schedule = new ScheduleData { Uuid = "s-1", Name = "Week", Width = 1920, Height = 1080 };
            Assert.True(ScheduleListService.Instance.AddScheduleData(schedule));
            // Two relations with distinct priorities tie both stored playlists to the schedule, so
            // the export must include both.
            foreach (var (uuid, playlist, name, priority) in new[] { ("r-1", "p-1", "Shop", 1), ("r-2", "p-2", "Menu", 2) })
            {
                Assert.True(Schedule2PlayListService.Instance.AddScheduleRelation(new Schedule2Playlist
                {
                    Uuid = uuid, ScheduleUuid = "s-1", PlaylistUuid = playlist, ConstraintName = name, ConstraintPriority = priority,
                    ConstraintStartTime = "2025-01-01T00:00:00Z+08:00", ConstraintEndTime = "2025-12-31T23:59:59Z+08:00",
                    ConstraintCron = "0 0 8 ? * 1,2,3,4,5"
                }));
            }
            var disk = Disk("udisk");
            var stages = new List<ProgressStatus>();

            // Only the stage status of each progress report is recorded.
            Assert.True(ScheduleExportBLL.ExportSchedule(ScheduleListService.Instance.GetScheduleDataByUuid("s-1"), Screen(), disk, false,
                (status, _, _) => stages.Add(status), CancellationToken.None));

            // Distinct gives the order of first appearance: protocol work, then media copy, then
            // finish.
            Assert.Equal(new[] { ProgressStatus.ProtocolProcessing, ProgressStatus.MediaCopy, ProgressStatus.Finish }, stages.Distinct());
            var entry = Command(disk).ProgramInfos.Single();
            // A schedule exports as a single entry, named and addressed by the schedule's name, at
            // version 2.0 where playlists use 1.0.
            Assert.Equal(("Week", "Week", "2.0"), (entry.Name, entry.Url, entry.Version));
            var folder = Path.Combine(disk, "nova", "program", "Week");
            // Its identifier is the MD5 of planlist.json, and each related playlist gets its own
            // numbered file in the same folder.
            Assert.Equal(FileManager.GetMD5WithFilePath(Path.Combine(folder, "planlist.json")), entry.Identifier);
            Assert.True(File.Exists(Path.Combine(folder, "playlist0.json")) && File.Exists(Path.Combine(folder, "playlist1.json")));
            Assert.True(File.Exists(Path.Combine(disk, "nova", "media", "b.png")));
        }

        [Fact]
        public void ExportedPlaylistsAreImportedBackInABatch()
        {
            var shop = Stored("p-1", "Shop", "a.png");
            // A page that plays only in 2025 is imported as always playing, with a notice.
            var menu = Stored("p-2", "Menu", "b.png");
            // The window is set only on this in-memory copy after storing, and that copy is what
            // gets exported.
            menu.SceneItems[0].Constraints = new List<Brireria.Core.Program.Models.JsonModel.Constraints>
            {
                Window("2025-01-01T00:00:00Z+08:00", "2025-12-31T23:59:59Z+08:00", true)
            };
            var disk = Disk("udisk");
            Assert.Equal(BatchImportExportOutcome.Success, BatchPlayListExportBLL.Export(new[] { shop, menu }, Screen(), disk, null, CancellationToken.None).Outcome);
            // Deleting the originals and the source picture leaves the package as the only source
            // of both.
            Assert.True(PlayListService.Instance.DeletePlayList("p-1") && PlayListService.Instance.DeletePlayList("p-2"));
            File.Delete(Path.Combine(Path.GetDirectoryName(shop.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0].OriginalDataSource)!, "a.png"));
            var progress = new List<int>();

            var outcome = BatchPlayListImportBLL.Import(disk, new List<string>(), (_, _, pct) => progress.Add(pct), CancellationToken.None);

            // IsTooltip reports that the constrained Menu page was rewritten.
            Assert.Equal((BatchImportExportOutcome.Success, 2, true), (outcome.Result.Outcome, outcome.Result.CompletedCount, outcome.IsTooltip));
            Assert.Equal(100, progress[^1]);
            var imported = PlayListService.Instance.GetPlayListDatas().OrderBy(p => p.Name).ToList();
            Assert.Equal(new[] { "Menu", "Shop" }, imported.Select(p => p.Name));
            // Shop, exported first, is reported as the first imported playlist, although it sorts
            // second by name.
            Assert.Equal(outcome.FirstImported.Uuid, imported[1].Uuid);
            // Imported playlists get new uuids rather than reusing the deleted ones.
            Assert.DoesNotContain(imported, p => p.Uuid == "p-1" || p.Uuid == "p-2");
            // The window's end is replaced by the far-future value asserted here, so the page
            // keeps playing whatever the year.
            Assert.Equal("4012-01-01T23:59:59Z+08:00", imported[0].SceneItems[0].Constraints.Single().EndTime);
            // The picture now comes from the package, into the local media folder.
            var picture = imported[1].SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0];
            Assert.Equal(("Shop", CommonFolderHelper.GetMediaPath("a.png")), (File.ReadAllText(picture.OriginalDataSource), picture.OriginalDataSource));
        }
    }
}
