/*
 * Tests the totals of PlayListData over its scenes: file size, total duration by page rule, and
 * values taken from database columns. It also tests a JSON round trip of JtPlayListData.
 * TwoPagePlaylist builds a fixed playlist, so the expected numbers can be traced by hand.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Xunit;

namespace Program.Tests.Core
{
    public class PlayListDataTests
    {
        /// <summary>
        /// FileSize defaults to null for widgets without a file, such as the HTML widget below.
        /// </summary>
        private static WidgetData Widget(string type, long duration, long? size = null, int repeat = 1) =>
            new WidgetData { Type = type, Duration = duration, FileSize = size, RepeatCount = repeat };

        private static PlayListData TwoPagePlaylist()
        {
            var timesPage = new SceneData
            {
                Rules = "TIMES",
                RepeatCount = 2,
                Page = new PageData { Widgets = new ObservableCollection<WidgetData> { Widget("PICTURE", 5000, 1000) } }
            };
            // Widgets inside a container count toward size and duration, as well as widgets placed
            // directly on the page.
            var container = new WidgetContainerData();
            container.Contents.Widgets.Add(Widget("VIDEO", 3000, 20000));
            container.Contents.Widgets.Add(Widget("PICTURE", 2000, 500, repeat: 2));
            timesPage.Page.WidgetContainers.Add(container);

            var durationPage = new SceneData { Rules = "DURATION", Duration = 10000, Page = new PageData() };
            durationPage.Page.Widgets.Add(Widget("HTML", 60000));

            var playList = new PlayListData { Uuid = "pl-1", Width = 1920, Height = 1080 };
            playList.SceneItems.Add(timesPage);
            playList.SceneItems.Add(durationPage);
            return playList;
        }

        [Fact]
        public void OwnFileSizeAddsThePageAndContainerWidgets()
        {
            var playList = TwoPagePlaylist();

            playList.UpdateOwnFileSize();

            // 1000 + 20000 + 500 = 21500. The HTML widget adds nothing, and the repeat count of 2
            // does not multiply the 500.
            Assert.Equal("21500", playList.OwnFileSize);
            Assert.Equal(21500, playList.GetOwnFileSize(playList));
        }

        [Fact]
        public void TotalDurationFollowsThePageRules()
        {
            // TIMES page: the longer of the page widget (5000) and the container (3000 + 2×2000),
            // played twice: 14000. DURATION page: its own 10000.
            Assert.Equal(24000, Utils.GetTotalDurationByPlayListData(TwoPagePlaylist()));
        }

        [Fact]
        public void DatabaseColumnsOverrideOnlyOnceFilled()
        {
            var playList = new PlayListData { TotalDuration = 7000 };
            // −1 counts as an unfilled column and leaves the 7000 in place.
            playList.ApplyTotalDurationFromDatabase(-1);
            Assert.Equal(7000, playList.TotalDuration);

            // The meta-list query maps the column through TotalDurationFromDb.
            playList.TotalDurationFromDb = 9000;
            Assert.Equal(9000, playList.TotalDuration);

            var jt = new JtPlayListData { JTProgramId = 3 };
            // The JT program id follows the same rule: −1 keeps 3, and 5 replaces it.
            jt.ApplyJtProgramIdFromDatabase(-1);
            Assert.Equal(3, jt.JTProgramId);
            jt.ApplyJtProgramIdFromDatabase(5);
            Assert.Equal(5, jt.JTProgramId);
        }

        [Fact]
        public void StoredJsonKeepsTheJtFieldsAndTheScenes()
        {
            var jt = new JtPlayListData { Uuid = "jt-1", JTProgramId = 4, IsPartialUpdate = true, PartialUpdateID = 2, ProgramType = ProgramType.JtProgram };
            jt.SceneItems.Add(new SceneData { Name = "p1", Duration = 3000, Page = new PageData() });

            // The round trip uses iJsonConvert, the same path used when the playlist is stored.
            var back = iJsonConvert.DeserializeObject<JtPlayListData>(iJsonConvert.SerializeObject(jt));

            Assert.Equal((4, true, 2), (back.JTProgramId, back.IsPartialUpdate, back.PartialUpdateID));
            // The ProgramType must survive the round trip, so the playlist is still recognised as
            // a JT program.
            Assert.True(back.ProgramType.IsJtProgram());
            Assert.Equal(3000, Assert.Single(back.SceneItems).Duration);
        }
    }
}
