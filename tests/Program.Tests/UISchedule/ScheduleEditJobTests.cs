/*
 * Drives the schedule editor's edit area and property panel against a fresh SQLite database
 * created for each test. Each test stores programs, a schedule and its entries through the
 * services. It then loads the schedule into the view models the way the editor does, acts on them,
 * and reads the result back from the store. The first test follows one entry through selection,
 * repeat-mode editing, program replacement and deletion. The second runs the publish check and
 * applies every fix it offers. Dispose clears the static hooks the view models and the check
 * manager keep, so no closure outlives its test.
 */
using Base.MessageCenter;
using BLL.Program;
using Brireria.Bll.Schedule;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Schedule.Models;
using Brireria.UI.Schedule.ViewModel;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.UISchedule
{
    /// <summary>
    /// The schedule editor's edit area and property panel on the program's own SQLite database: a stored
    /// schedule is loaded as ScheduleEditViewModel.LoadParams loads it, its entries are edited, replaced
    /// and deleted, and the publish check's fixes are applied. (The editor view model itself, the add
    /// and select windows, publishing and its progress, and the empty-page fix, which may show a toast,
    /// go through WPF and are not run here.)
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class ScheduleEditJobTests : IDisposable
    {
        /// <summary>
        /// Temporary application-data folder, one per test instance; the database and the media
        /// files of every program live in it.
        /// </summary>
        private readonly TempAppData _appData = new();

        public ScheduleEditJobTests()
        {
            // Every test starts from an empty database at schema version 11, so uuids such as
            // "s-1" never collide between tests.
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose()
        {
            // ScheduleDataChanged and Schedule_DeleteAction are shared static state that holds
            // closures over this test's view models; clearing them keeps a later test in the
            // collection from calling into disposed objects.
            ScheduleConst.ScheduleDataChanged = null;
            ProgramCheckManager.GetInstance().Schedule_DeleteAction = null;
            _appData.Dispose();
        }

        /// <summary>
        /// One page of 5000 ms with a single full-screen window showing one picture, whose file
        /// holds `bytes` bytes of 'x'; the sizes passed below (10 and 20) are what the schedule's
        /// FileSize sums to.
        /// </summary>
        private PlayListData Show(string uuid, string name, string media, int bytes) =>
            PlayList(uuid, name, Scene("Page1", 5000, Container(Layout("0", "0", "100", "100"),
                Picture(MediaFile(_appData.Folder, media, new string('x', bytes)), media))));

        /// <summary>
        /// The constraint name starts as the program's uuid; the insert must succeed or the test
        /// stops here.
        /// </summary>
        private static void AddRelation(string uuid, string schedule, string playlist, int priority, string start, string end, string cron) =>
            Assert.True(Schedule2PlayListService.Instance.AddScheduleRelation(new Schedule2Playlist
            {
                Uuid = uuid, ScheduleUuid = schedule, PlaylistUuid = playlist, ConstraintName = playlist, ConstraintPriority = priority,
                ConstraintStartTime = start, ConstraintEndTime = end, ConstraintCron = cron
            }));

        /// <summary>
        /// Reads the relations straight from the store, so the assertions see what was persisted
        /// rather than what the view models hold.
        /// </summary>
        private static List<Schedule2Playlist> Stored(string schedule) =>
            Schedule2PlaylistManager.Instance.QueryScheduleRelationsByScheduleUuid(schedule);

        [Fact]
        public void Entries_AreShownByPriority_AndTheirRepeatModeProgramAndDeletionReachTheStore()
        {
            // Morning's picture is 10 bytes and Evening's is 20.
            Assert.True(PlayListService.Instance.AddPlayList(Show("p-am", "Morning", "am.png", 10)));
            Assert.True(PlayListService.Instance.AddPlayList(Show("p-pm", "Evening", "pm.png", 20)));
            Assert.True(ScheduleListService.Instance.AddScheduleData(new ScheduleData { Uuid = "s-1", Name = "Week", Width = 1920, Height = 1080 }));
            // r-1 has priority 0 and its cron's week-day list names all seven days.
            AddRelation("r-1", "s-1", "p-am", 0, "2025-01-01T00:00:00Z+08:00", "2025-12-31T23:59:59Z+08:00", "0 0 0 ? * 1,2,3,4,5,6,7 *");
            // r-2 has the higher priority 3, runs 08:30 to 18:00 through March, and its week-day
            // list is 2,4.
            AddRelation("r-2", "s-1", "p-am", 3, "2025-03-01T08:30:00Z+08:00", "2025-03-31T18:00:00Z+08:00", "0 30 8 ? * 2,4 *");
            ScheduleData changed = null;
            // Captures whatever schedule the editor reports as changed, to check later that the
            // loaded instance is the one reported.
            ScheduleConst.ScheduleDataChanged = s => changed = s;
            // Loaded before the panel is built so the chooser callback below can hand it over at
            // once.
            var replacement = PlayListService.Instance.GetPlayListDataByUuid("p-pm");

            var data = ScheduleListService.Instance.GetScheduleDataByUuid("s-1");
            // The area's time-range callback is not needed here.
            var area = new ScheduleEditAreaViewModel((start, end) => { });
            // In place of the select window, the chooser immediately answers with the Evening
            // program; the panel's selection changes are routed to the area's handler.
            var panel = new ScheduleEditPropertyViewModel((uuid, chosen) => chosen(replacement), area.SelectedSchedule2PlaylistChanged);
            // Both view models load the same ScheduleData instance, which is why the changed
            // schedule reported later is that very object.
            area.LoadParams(data);
            panel.LoadParams(data);

            // highest priority first; the panel's selection is the area's
            Assert.Equal(new[] { "r-2", "r-1" }, area.Schedule2Playlists.Select(x => x.Uuid));
            // Both view models start out pointing at the same entry object.
            Assert.Same(panel.SelectedSchedule2Playlist, area.SelectedSchedule2Playlist);

            // picking an entry in the area shows its repeat mode in the panel
            var entry = area.Schedule2Playlists[0];
            // Setting the area's selection reaches the panel through the handler passed to the
            // panel's constructor.
            area.SelectedSchedule2Playlist = entry;
            Assert.Same(entry, panel.SelectedSchedule2Playlist);
            var mode = panel.RepeatModeInfo;
            // The stored strings "2025-03-01T08:30:00Z+08:00" and "2025-03-31T18:00:00Z+08:00"
            // split into dates March 1 and 31 and times 08:30 and 18:00; a cron with a week-day
            // list reads as weekly repetition.
            Assert.Equal((new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), new TimeSpan(8, 30, 0), new TimeSpan(18, 0, 0), true),
                (mode.StartDate, mode.EndDate.Value, mode.StartTime, mode.EndTime, mode.IsWeekRepeat));
            // The cron's week-day values 2 and 4 come out as Monday and Wednesday.
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }, mode.WeekDays.Where(d => d.IsChecked).Select(d => d.Day));

            // an edit in the panel is stored at once
            mode.IsAllDay = true;
            // Switching to all-day moved the times to 00:00:00 and 23:59:59 and zeroed the cron's
            // time fields, while the day list 2,4 stayed as it was.
            var stored = Stored("s-1").Single(x => x.Uuid == "r-2");
            Assert.Equal(("2025-03-01T00:00:00Z+08:00", "2025-03-31T23:59:59Z+08:00", "0 0 0 ? * 2,4 *", true),
                (stored.ConstraintStartTime, stored.ConstraintEndTime, stored.ConstraintCron, stored.ConstraintIsCheckAllDay));

            // replacing the program stores it and the schedule's size counts both programs once
            panel.ReplaceProgramBtnCommand.Execute(entry);
            // The replacement rewrites the entry's program uuid, and its name now carries the
            // program's name rather than a uuid.
            stored = Stored("s-1").Single(x => x.Uuid == "r-2");
            Assert.Equal(("p-pm", "Evening"), (stored.PlaylistUuid, stored.ConstraintName));
            Assert.Equal("Evening", entry.PlayListModel.Name);
            // The change notification carries the same ScheduleData instance that was loaded.
            Assert.Same(data, changed);
            // r-1 still uses Morning (10 bytes) and r-2 now uses Evening (20 bytes): 10 + 20 = 30.
            Assert.Equal(30, ScheduleListService.Instance.GetScheduleDataByUuid("s-1").FileSize);

            // deleting removes it from the store and the area; the selection moves on
            panel.DeleteProgramCommand.Execute(entry);
            // Deletion reaches the store, not only the view model.
            Assert.Equal(new[] { "r-1" }, Stored("s-1").Select(x => x.Uuid));
            Assert.Equal(new[] { "r-1" }, area.Schedule2Playlists.Select(x => x.Uuid));
            // With r-2 gone, the selection falls to the only remaining entry.
            Assert.Equal("r-1", panel.SelectedSchedule2Playlist.Uuid);
            // Only Morning is left, so the size drops to its 10 bytes.
            Assert.Equal(10, ScheduleListService.Instance.GetScheduleDataByUuid("s-1").FileSize);
        }

        [Fact]
        public void PublishCheckFixes_RemoveMissingMediaEmptyWindowsAndEntriesOfDeletedPrograms()
        {
            // ok.png stays on disk; gone.png and gone2.png are removed after the program is
            // stored, so the stored program refers to missing files.
            var kept = MediaFile(_appData.Folder, "ok.png", "ok");
            var gone = MediaFile(_appData.Folder, "gone.png", "gone");
            var goneAlone = MediaFile(_appData.Folder, "gone2.png", "gone2");
            // A window with one present and one missing picture; its fix should remove only the
            // missing one.
            var mixed = Container(Layout("0", "0", "50", "100"), Picture(kept, "ok.png"), Picture(gone, "gone.png"));
            // A window whose only picture is missing.
            var onlyMissing = Container(Layout("50", "0", "50", "50"), Picture(goneAlone, "gone2.png"));
            // A window with no widgets at all.
            var empty = Container(Layout("50", "50", "50", "50"));
            var program = PlayList("p-fix", "Fix", Scene("Page1", 5000, mixed, onlyMissing, empty));
            Assert.True(PlayListService.Instance.AddPlayList(program));
            File.Delete(gone);
            File.Delete(goneAlone);
            Assert.True(ScheduleListService.Instance.AddScheduleData(new ScheduleData { Uuid = "s-fix", Name = "Fix", Width = 1920, Height = 1080 }));
            AddRelation("r-fix", "s-fix", "p-fix", 1, "2025-01-01T00:00:00Z+08:00", "2025-12-31T23:59:59Z+08:00", "0 0 0 ? * 1,2,3,4,5,6,7 *");
            // p-deleted was never added, so this entry refers to a program that does not exist.
            AddRelation("r-gone", "s-fix", "p-deleted", 2, "2025-01-01T00:00:00Z+08:00", "2025-12-31T23:59:59Z+08:00", "0 0 0 ? * 1,2,3,4,5,6,7 *");
            var data = ScheduleListService.Instance.GetScheduleDataByUuid("s-fix");
            // The chooser and selection callbacks are not used by the check.
            var panel = new ScheduleEditPropertyViewModel((uuid, chosen) => { }, _ => { });
            panel.LoadParams(data);
            // what the panel registers when it is shown
            ProgramCheckManager.GetInstance().SetScheduleCheckAction(panel.OnScheduleCheckDeleteAction);
            var errors = new List<ErrorContent>();
            // The check publishes ScheduleErrorData items; each item's page errors are flattened
            // into one list of ErrorContent.
            EventHandler<MessageEventArgs> collect = (_, e) =>
                errors.AddRange(((IEnumerable<ScheduleErrorData>)e.Data).SelectMany(x => x.PageErrors).SelectMany(p => p.Errors));
            // The messages must arrive while this subscription is open, because the assertions
            // below only see what was collected before it was disposed.
            using (MessageCenter.Instance.Subscribe("ScheduleCheckMessage", collect))
            {
                ProgramCheckManager.GetInstance().ProgramCheck(data, Screen());
            }

            // Exactly three errors are expected, one of each type. Sorting by enum value makes the
            // comparison independent of report order, so the expected array is written in that
            // enum order.
            Assert.Equal(new[] { PublishErrorType.MediaNotExist, PublishErrorType.WidgetExistEmpty, PublishErrorType.ScheduleProgramNotExist },
                errors.Select(x => x.PublishErrorType).OrderBy(x => x));
            foreach (var error in errors)
            {
                // Each error carries its own fix, which is called with the error itself.
                error.DeleteAction(error);
            }

            // Reloaded from the store, so the check covers the persisted program rather than the
            // in-memory one.
            var fixedProgram = PlayListService.Instance.GetPlayListDataByUuid("p-fix");
            var page = Assert.Single(fixedProgram.SceneItems);
            var window = Assert.Single(page.Page.WidgetContainers);
            // After all fixes only the mixed window remains, identified by its uuid.
            Assert.Equal(mixed.Uuid, window.Uuid);
            Assert.Equal("ok.png", Assert.Single(window.Contents.Widgets).DataSource);
            Assert.Equal(new[] { "r-fix" }, Stored("s-fix").Select(x => x.Uuid));
            // The entry of the deleted program is gone from the loaded schedule's in-memory list
            // as well as from the store.
            Assert.Equal(new[] { "r-fix" }, data.RelationList.Select(x => x.Uuid));
        }
    }
}
