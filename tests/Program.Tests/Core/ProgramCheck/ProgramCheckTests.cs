/*
 * Checks ProgramCheckManager on playlists built with the sample helpers. It covers which programs
 * count as empty, which pass the schedule check, and how ignoring the errors of a full check
 * changes the error list and the publish-button message. Media files live in a per-test temp
 * folder. The ignore test unsubscribes in finally, because the handler is added to the shared
 * MessageCenter.Instance.
 */
using Base.MessageCenter;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.ProgramCheck;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.ProgramCheck
{
    /// <summary>The checks publishing and the schedule's program picker rest on.</summary>
    public class ProgramCheckTests : IDisposable
    {
        /// <summary>
        /// Per-test folder for media files; Dispose deletes it and ignores an IOException so that
        /// cleanup does not fail a test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "check-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void AProgramPassesOnlyWithContentWhoseFilesAndAddressesAreThere()
        {
            var checker = ProgramCheckManager.GetInstance();
            var picture = Picture(MediaFile(_dir, "ok.png", "ok"), "22222222222222222222222222222222.png");
            var good = PlayList("pl-ok", "Ok", Scene("p1", 5000, Container(Layout("0", "0", "100", "100"), picture)));
            // One page with one picture whose file exists: not empty, and accepted for scheduling.
            Assert.False(checker.IsPlayListEmpty(good));
            Assert.True(checker.ProgramCheckTask_ScheduleProgram(good));

            // Pages without any widget make an empty program, which publishing refuses.
            var empty = PlayList("pl-empty", "Empty", Scene("p1", 5000), Scene("p2", 5000, Container(Layout("0", "0", "1", "1"))));
            // A page with no containers and a page whose only container holds no widget both count
            // as empty.
            Assert.True(checker.IsPlayListEmpty(empty));
            Assert.False(checker.ProgramCheckTask_ScheduleProgram(empty));

            // A missing file, an empty window or a web page without address fail the check.
            var gone = Picture(MediaFile(_dir, "gone.png", "x"), "33333333333333333333333333333333.png");
            File.Delete(gone.OriginalDataSource);
            var web = new WidgetData { Type = "HTML", Duration = 5000, DataSource = " " };
            // Three failing pages: a picture whose file was deleted, a good picture beside a
            // container with no widget, and an HTML widget whose address is only a space.
            foreach (var bad in new[]
            {
                Scene("p", 5000, Container(Layout("0", "0", "1", "1"), gone)),
                Scene("p", 5000, Container(Layout("0", "0", "1", "1"), picture), Container(Layout("0", "0", "1", "1"))),
                Scene("p", 5000, Container(Layout("0", "0", "1", "1"), web))
            })
            {
                Assert.False(checker.ProgramCheckTask_ScheduleProgram(PlayList("pl-bad", "Bad", bad)));
            }
        }

        [Fact]
        public void IgnoringEveryErrorOfTheCheckClearsItAndEnablesPublishing()
        {
            var checker = ProgramCheckManager.GetInstance();
            var web = new WidgetData { Type = "HTML", Duration = 5000, DataSource = " " };
            var program = PlayList("pl-ignore", "Ignore", Scene("empty", 5000), Scene("web", 5000, Container(Layout("0", "0", "1", "1"), web)));
            var enabled = new List<object>();
            EventHandler<MessageEventArgs> onEnable = (_, e) => enabled.Add(e.Data);
            MessageCenter.Instance.Subscribe("Program_PublishBtnIsEnableMessage", onEnable);
            try
            {
                // With one page empty and one page holding a blank web address, the check sends
                // the enable message once, with false.
                checker.ProgramCheck(program, null);
                // The returned list is live: each ignore below removes pages from this same list
                // without another call.
                var pages = checker.GetProgramErrorData();
                Assert.Equal(new object[] { false }, enabled);

                // The check popup's Ignore hands each entry to its ignore action.
                var emptyPage = pages[0].Errors.Single();
                emptyPage.IngoreAction(emptyPage);
                // Ignoring a page's only error removes that page; no message is sent while other
                // errors remain.
                Assert.Equal("web", Assert.Single(pages).PageName);
                Assert.Equal(new object[] { false }, enabled);

                var webError = pages[0].Errors.Single();
                webError.IngoreAction(webError);
                Assert.Empty(pages);
                // Ignoring the last error empties the list and sends true once.
                Assert.Equal(new object[] { false, true }, enabled);
            }
            finally
            {
                MessageCenter.Instance.Unsubscribe("Program_PublishBtnIsEnableMessage", onEnable);
            }
        }
    }
}
