/*
 * Exercises PlayListService, ScheduleListService and Schedule2PlayListService against a fresh
 * SQLite database that each test's constructor builds at version 11 in a temp app-data folder and
 * Dispose removes. Each test stores a program built by Show, then edits it either through the
 * service's page calls (copy, rename, reorder, delete) or by changing the loaded PlayListData and
 * saving it with UpdatePlayList. It then reads the program back by uuid to check what was
 * persisted. The last tests check that edits naming unknown pages or programs return false and
 * leave the stored program as it was, and that copies get their own media files.
 */
using BLL.Program;
using Brireria.Bll.Schedule;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Bll.Program
{
    /// <summary>
    /// Playlists and schedules kept in the program's own SQLite database (temp app-data folder,
    /// upgraded to version 11) through the services the program and schedule pages call.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PlayListServiceTests : IDisposable
    {
        /// <summary>
        /// Created per test instance, so each xUnit test gets its own folder and database; sharing
        /// LocalDbCollection keeps these tests from running in parallel with the other database
        /// tests.
        /// </summary>
        private readonly TempAppData _appData = new();

        public PlayListServiceTests()
        {
            // Builds the version 11 schema in the temp folder before any service call in the test
            // touches it.
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        private static PlayListService Playlists => PlayListService.Instance;

        /// <summary>
        /// One-page program: a 5000 ms page named Page1 with a full-size container holding one
        /// picture widget, whose media file a.png with the content "a" lies in the temp folder.
        /// </summary>
        private PlayListData Show(string uuid) =>
            PlayList(uuid, "Show", Scene("Page1", 5000, Container(Layout("0", "0", "100", "100"),
                Picture(MediaFile(_appData.Folder, "a.png", "a"), "a.png"))));

        [Fact]
        public void PlaylistPagesAreEditedAndTheProgramCopiedAndDeleted()
        {
            var show = Show("p-1");
            // Kept because copying and deleting address pages by scene uuid, not by name.
            var firstPage = show.SceneItems[0].Uuid;
            Assert.True(Playlists.AddPlayList(show));
            Assert.True(Playlists.CheckProgramNameIsExists("Show"));
            Assert.False(Playlists.CheckProgramIsNull("p-1"));

            // The new page's uuid comes back through copiedPage and is used to rename and reorder
            // it.
            Assert.True(Playlists.CopyPage(firstPage, "Page2", "p-1", out var copiedPage));
            Assert.True(Playlists.UpdatePageName("p-1", copiedPage, "Page2", "Intro"));
            // The list gives the complete new page order, putting the copy first, which the names
            // Intro then Page1 confirm after reloading.
            Assert.True(Playlists.RefreshProgramPage("p-1", new List<Guid> { copiedPage, firstPage }));
            var stored = Playlists.GetPlayListDataByUuid("p-1");
            Assert.Equal(new[] { "Intro", "Page1" }, stored.SceneItems.Select(s => s.Page.Name));
            // The copied page's widgets are new ones.
            Assert.NotEqual(stored.SceneItems[1].Page.WidgetContainers[0].Contents.Widgets[0].Uuid,
                stored.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0].Uuid);
            Assert.True(Playlists.CheckPageNameIsExists("p-1", "Intro"));

            // Deleting the original page leaves only the renamed copy.
            Assert.True(Playlists.DeletePage(firstPage, "p-1"));
            Assert.Equal("Intro", Assert.Single(Playlists.GetPlayListDataByUuid("p-1").SceneItems).Page.Name);

            // A fresh load, so the rename on the next line changes only this object until
            // CopyPlayList writes it.
            var copy = Playlists.GetPlayListDataByUuid("p-1");
            copy.Name = "Show copy";
            // Passed by ref because the service gives the copy a new uuid, which is read back on
            // the following lines.
            Assert.True(Playlists.CopyPlayList(ref copy));
            Assert.NotEqual("p-1", copy.Uuid);
            Assert.Equal("Show copy", Playlists.GetPlayListDataByUuid(copy.Uuid).Name);

            // Links device serial SN-1 to the copy; the query then returns that link with the
            // copy's uuid as ProgramId.
            Assert.True(Playlists.UpdateDeviceRelatedProgram("SN-1", copy.Uuid));
            Assert.Equal(copy.Uuid, Playlists.QueryDeviceRelatedProgram("SN-1").ProgramId);

            // Deleting the original leaves the copy as the only stored program.
            Assert.True(Playlists.DeletePlayList("p-1"));
            Assert.Null(Playlists.GetPlayListDataByUuid("p-1"));
            Assert.Equal(new[] { "Show copy" }, Playlists.GetPlayListDatas().Select(p => p.Name));
        }

        [Fact]
        public void PagePlayRuleDurationAndRepeatCountAreSavedWithTheProgram()
        {
            Assert.True(Playlists.AddPlayList(Show("p-1")));
            var program = Playlists.GetPlayListDataByUuid("p-1");
            var page = program.SceneItems[0];

            // the editor's page fields, then its rule handler: the page recalculated, the program saved
            (page.Rules, page.Duration, page.RepeatCount) = ("DURATION", 30000, 3);
            // Recomputes the page's CalculatedDuration from its rule, duration and repeat count
            // before the program is saved.
            Utils.RecalculatePageDurationCalcOnly(page, false);
            Assert.True(Playlists.UpdatePlayList(program));

            var saved = Playlists.GetPlayListDataByUuid("p-1").SceneItems[0];
            // CalculatedDuration is compared with the value just computed in memory, not a fixed
            // number, so the check holds whatever the calculation yields as long as it is stored
            // unchanged.
            Assert.Equal(("DURATION", 30000L, 3, page.CalculatedDuration), (saved.Rules, saved.Duration, saved.RepeatCount, saved.CalculatedDuration));
        }

        [Fact]
        public void APageRenamedAndThePagesReorderedInTheEditorAreSavedWithTheProgram()
        {
            var show = Show("p-1");
            show.SceneItems.Add(Scene("Page2", 5000));
            Assert.True(Playlists.AddPlayList(show));
            var program = Playlists.GetPlayListDataByUuid("p-1");

            // the editor's rename: the name is free, it is set on the page, the program saved
            Assert.False(Playlists.CheckPageNameIsExists("p-1", "Intro"));
            // Only the in-memory page is renamed; nothing is stored until UpdatePlayList below.
            program.SceneItems[0].Page.Name = "Intro";
            // the page strip's drop: the second page dragged first, each scene numbered by its place
            var dragged = program.SceneItems[1];
            program.SceneItems.Remove(dragged);
            program.SceneItems.Insert(0, dragged);
            // Each scene gets its list index as OrderNumber, so Page2 becomes 0 and the renamed
            // first page 1.
            for (var i = 0; i < program.SceneItems.Count; i++)
            {
                program.SceneItems[i].OrderNumber = i;
            }
            Assert.True(Playlists.UpdatePlayList(program));

            var saved = Playlists.GetPlayListDataByUuid("p-1").SceneItems;
            // The (int?) cast types the tuple to match the nullable OrderNumber; the first page
            // keeps its uuid through the rename.
            Assert.Equal(new[] { (dragged.Uuid, "Page2", (int?)0), (show.SceneItems[0].Uuid, "Intro", 1) }, saved.Select(s => (s.Uuid, s.Page.Name, s.OrderNumber)));
            // After saving, the new name counts as taken within p-1.
            Assert.True(Playlists.CheckPageNameIsExists("p-1", "Intro"));
        }

        [Fact]
        public void ScheduleIsStoredWithItsItemsCopiedAndDeleted()
        {
            Assert.True(Playlists.AddPlayList(Show("p-1")));
            var schedule = new ScheduleData { Uuid = "s-1", Name = "Week", Width = 1920, Height = 1080 };
            Assert.True(ScheduleListService.Instance.AddScheduleData(schedule));
            // A schedule with no items counts as empty; it stops being empty once the relation
            // below is added.
            Assert.True(ScheduleListService.Instance.CheckScheduleIsNull("s-1"));
            // The stored name Show and priority 2 let the rename below show that only the name
            // changes.
            Assert.True(Schedule2PlayListService.Instance.AddScheduleRelation(new Schedule2Playlist
            {
                Uuid = "r-1", ScheduleUuid = "s-1", PlaylistUuid = "p-1", ConstraintName = "Show", ConstraintPriority = 2
            }));

            // Renaming the program renames its items.
            Assert.True(Schedule2PlayListService.Instance.UpdateScheduleNamesByPlaylistUuid("p-1", "Show 2"));
            var stored = ScheduleListService.Instance.GetScheduleDataByUuid("s-1");
            var item = Assert.Single(stored.RelationList);
            // ConstraintName follows the program rename while the linked PlayListModel still reads
            // Show, so only the item's own name is rewritten.
            Assert.Equal(("Show 2", 2, "Show"), (item.ConstraintName, item.ConstraintPriority, item.PlayListModel.Name));
            Assert.False(ScheduleListService.Instance.CheckScheduleIsNull("s-1"));
            Assert.True(ScheduleListService.Instance.CheckScheduleNameIsExists("Week"));

            stored.Name = "Week copy";
            // By ref: the copy's new uuid is written back into stored and used to load it.
            Assert.True(ScheduleListService.Instance.CopyScheduleData(ref stored));
            var copy = ScheduleListService.Instance.GetScheduleDataByUuid(stored.Uuid);
            Assert.Equal(("Week copy", "p-1"), (copy.Name, Assert.Single(copy.RelationList).PlaylistUuid));
            // The copied item has its own uuid though it still points at p-1.
            Assert.NotEqual("r-1", copy.RelationList[0].Uuid);

            Assert.True(ScheduleListService.Instance.DeleteScheduleData("s-1"));
            Assert.Null(ScheduleListService.Instance.GetScheduleDataByUuid("s-1"));
            Assert.Equal(new[] { "Week copy" }, ScheduleListService.Instance.GetScheduleDatas().Select(s => s.Name));
            // The copy's items are its own.
            Assert.False(ScheduleListService.Instance.CheckScheduleIsNull(copy.Uuid));
            // Deleting by the copy's uuid and p-1 removes its single item, which makes the copy
            // empty again.
            Assert.True(Schedule2PlayListService.Instance.DeleteScheduleRelationByPlayListUuid(copy.Uuid, "p-1"));
            Assert.True(ScheduleListService.Instance.CheckScheduleIsNull(copy.Uuid));
        }

        [Fact]
        public void EditsThatCannotApplyLeaveTheStoredProgram()
        {
            var show = Show("p-1");
            var page = show.SceneItems[0].Uuid;
            Assert.True(Playlists.AddPlayList(show));

            // An unknown page in the new order stops the refresh before anything is saved.
            Assert.False(Playlists.RefreshProgramPage("p-1", new List<Guid> { page, Guid.NewGuid() }));
            Assert.Single(Playlists.GetPlayListDataByUuid("p-1").SceneItems);
            // A null page uuid makes the rename fail.
            Assert.False(Playlists.UpdatePageName("p-1", null, "Page1", "x"));
            // A page uuid absent from the program makes the copy fail, with the out value
            // discarded.
            Assert.False(Playlists.CopyPage(Guid.NewGuid(), "x", "p-1", out _));
            Assert.False(Playlists.DeletePage(Guid.NewGuid(), "p-1"));
            // A blank program uuid reports the name as not taken.
            Assert.False(Playlists.CheckPageNameIsExists("", "Page1"));

            // Missing pages and programs count as empty.
            Assert.False(Playlists.CheckProgramPageIsNull(page, "p-1"));
            Assert.True(Playlists.CheckProgramPageIsNull(Guid.NewGuid(), "p-1"));
            Assert.True(Playlists.CheckProgramIsNull("missing"));
            // A blank uuid deletes nothing and returns false.
            Assert.False(Playlists.DeletePlayList(""));
            // A blank schedule uuid counts as empty.
            Assert.True(ScheduleListService.Instance.CheckScheduleIsNull(""));
            Assert.False(ScheduleListService.Instance.DeleteScheduleData("missing"));
        }

        [Fact]
        public void CopiedProgramGetsItsOwnFileForEachMediaListWidget()
        {
            var show = Show("p-1");
            var list = show.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0];
            // Turns the first widget into a media-list widget while the second added widget stays
            // a picture, so the copy treats the two differently.
            list.Type = "MedialistMedia";
            var picture = Picture(MediaFile(_appData.Folder, "b.png", "b"), "b.png");
            show.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets.Add(picture);

            // show itself becomes the copy; its replaced uuid is used to load it.
            Assert.True(Playlists.CopyPlayList(ref show));

            var widgets = Playlists.GetPlayListDataByUuid(show.Uuid).SceneItems[0].Page.WidgetContainers[0].Contents.Widgets;
            // The media-list widget's file is duplicated into the same folder under the widget's
            // new uuid with the .png extension, keeping the original content.
            Assert.Equal(Path.Combine(_appData.Folder, widgets[0].Uuid + ".png"), widgets[0].OriginalDataSource);
            Assert.Equal("a", File.ReadAllText(widgets[0].OriginalDataSource));
            // The picture widget still points at the shared b.png.
            Assert.Equal(Path.Combine(_appData.Folder, "b.png"), widgets[1].OriginalDataSource);
        }
    }
}
