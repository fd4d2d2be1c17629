/*
 * Tests the AI page rules against a local database rig: page images shared by MD5 and freed with
 * their last row, rasterizing playlist JSON from stored page images, and the program status dot
 * worked out from page rows. Each test builds its own AiBeautifyRig, seeds rows through rig.Row,
 * then drives the commands, the rasterizer or the status feed and checks rows and files. The
 * LocalDb collection keeps these tests from running in parallel with the other database tests.
 */
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using Newtonsoft.Json;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Bll.AiBeautify
{
    [Collection(LocalDbCollection.Name)]
    public class AiBeautifyPageRuleTests
    {
        [Fact]
        public void PageImages_AreSharedByMd5_AndReleasedWithTheirLastRow_OnlyReadyPagesCopy()
        {
            using var rig = new AiBeautifyRig();
            // Copying page assets depends on the source page's status, so one Ready page and one
            // Running page are seeded.
            rig.Row("pl", "a", BeautifyStatus.Ready, "1");
            rig.Row("pl", "busy", BeautifyStatus.Running, "2");
            Assert.True(rig.Commands.UpsertPageImage("pl", "a", rig.LocalFile("one.png", "one")));
            var one = rig.Repo.Get("pl", "a").PageImageMd5;
            // Copying from the Ready page creates row "b", which refers to the same image MD5 as
            // "a".
            Assert.True(rig.Commands.CopyPageAssets("pl", "a", "pl", "b"));
            // Copying from the Running page still returns true, but no row "c" is written.
            Assert.True(rig.Commands.CopyPageAssets("pl", "busy", "pl", "c"));
            Assert.Null(rig.Repo.Get("pl", "c"));

            // After "a" gets a new image, the old file must stay because row "b" still refers to
            // it.
            Assert.True(rig.Commands.UpsertPageImageFromEdit("pl", "a", rig.LocalFile("two.png", "two")));
            var two = rig.Repo.Get("pl", "a").PageImageMd5;
            Assert.True(File.Exists(rig.Store.PageImagePath(one)));
            // Reverting "b" removes the last row using the old MD5, so that image file is deleted.
            Assert.True(rig.Commands.RevertToOriginal("pl", "b"));
            Assert.False(File.Exists(rig.Store.PageImagePath(one)));

            // Deleting the playlist removes its rows, the image still in use and the playlist's
            // folder under the store root.
            Assert.True(rig.Commands.DeleteByPlayList("pl"));
            Assert.False(File.Exists(rig.Store.PageImagePath(two)));
            Assert.Empty(rig.Repo.ListByPlayList("pl"));
            Assert.False(Directory.Exists(Path.Combine(rig.Store.Root, "pl")));
        }

        [Fact]
        public void Rasterize_ReusesAStoredPageImage_NeedsCaptureOtherwise_AndReturnsUntouchedJsonAsGiven()
        {
            using var rig = new AiBeautifyRig();
            Guid stored = Guid.NewGuid(), missing = Guid.NewGuid(), running = Guid.NewGuid();
            rig.Row("pl", stored.ToString(), BeautifyStatus.Ready, "1");
            rig.Commands.UpsertPageImage("pl", stored.ToString(), rig.LocalFile("stored.png", "stored"));
            rig.Row("pl", running.ToString(), BeautifyStatus.Running, "2");
            // The rasterizer gets its page lookup, its image upsert and its MD5-to-path mapping as
            // delegates from the rig.
            var raster = new AiBeautifyRasterizer(rig.Query.GetPage, rig.Commands.UpsertPageImage, rig.Store.PageImagePath);
            // Builds a 100×50 playlist with one empty scene for each GUID given, in the order
            // given.
            string Json(params Guid[] pages) => JsonConvert.SerializeObject(new PlayListData
            {
                Uuid = "pl", Width = 100, Height = 50,
                SceneItems = new(pages.Select(p => new SceneData { Uuid = p, Page = new PageData { WidgetContainers = new(), Widgets = new() } })),
            });

            // The page with a stored image gets exactly one widget container named
            // "AiBeautifyPageImage", whose first widget lasts 10000 ms. The Running page's scene
            // stays empty.
            var withStored = JsonConvert.DeserializeObject<PlayListData>(raster.RasterizePlayListJson(Json(stored, running), CancellationToken.None));
            Assert.Equal("AiBeautifyPageImage", Assert.Single(withStored.SceneItems[0].Page.WidgetContainers).Name);
            Assert.Equal(10000L, withStored.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0].Duration);
            Assert.Empty(withStored.SceneItems[1].Page.WidgetContainers);

            var untouched = Json(running);
            // When no page needs an image, the same string instance comes back, not a
            // re-serialised copy.
            Assert.Same(untouched, raster.RasterizePlayListJson(untouched, CancellationToken.None));
            rig.Row("pl", missing.ToString(), BeautifyStatus.Ready, "3");
            // A Ready page with no stored image and no capture available makes rasterizing throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => raster.RasterizePlayListJson(Json(missing), CancellationToken.None));
        }

        [Fact]
        public async Task StatusFeed_DotFollowsRunningThenFailedThenSucceededGroups_BeautifyBeforeResize()
        {
            using var rig = new AiBeautifyRig();
            var feed = new AiStatusFeedService(rig.Repo);
            // Reads only DotKind, so each step below checks which group of rows wins.
            async Task<AiProgramDotKind> Dot() => (await feed.GetProgramStatusAsync("pl")).DotKind;

            // A Running resize row and a NotStarted resize row, neither with a notify state, give
            // no dot.
            rig.Row("pl", "resizing", BeautifyStatus.Running, "9", kind: AiPageFeatureKind.Resize);
            rig.Row("pl", "idle", BeautifyStatus.NotStarted, kind: AiPageFeatureKind.Resize);
            Assert.Equal(AiProgramDotKind.None, await Dot());
            // An unread successful resize shows ResizeSucceeded, and the status has no Beautify
            // section because no beautify row has anything to report.
            rig.Row("pl", "resized", BeautifyStatus.Success, kind: AiPageFeatureKind.Resize, notify: AiNotifyState.Unread);
            Assert.Equal(AiProgramDotKind.ResizeSucceeded, await Dot());
            Assert.Null((await feed.GetProgramStatusAsync("pl")).Beautify);
            // A FailedUnread beautify row outranks the succeeded resize.
            rig.Row("pl", "failed", BeautifyStatus.Failed, notify: AiNotifyState.FailedUnread);
            Assert.Equal(AiProgramDotKind.BeautifyFailed, await Dot());
            // This NotStarted resize row with "5" counts as running, and running outranks failed.
            rig.Row("pl", "queued", BeautifyStatus.NotStarted, "5", kind: AiPageFeatureKind.Resize);
            Assert.Equal(AiProgramDotKind.ResizeRunning, await Dot());
            rig.Row("pl", "new", BeautifyStatus.NotStarted);
            // A NotStarted beautify row outranks the running resize, so beautify comes before
            // resize.
            Assert.Equal(AiProgramDotKind.BeautifyRunning, await Dot());
        }

        [Fact]
        public async Task StatusFeed_AnUnreadFinishedEnhancementPageShowsItsDotUntilViewed()
        {
            using var rig = new AiBeautifyRig();
            var feed = new AiStatusFeedService(rig.Repo);

            // as the executor leaves a page it has finished
            rig.Row("pl", "done", BeautifyStatus.Ready, "1", notify: AiNotifyState.SucceededUnread);
            // A Ready row marked SucceededUnread shows BeautifySucceeded and lists its page UUID.
            var status = await feed.GetProgramStatusAsync("pl");
            Assert.Equal(AiProgramDotKind.BeautifySucceeded, status.DotKind);
            Assert.Equal(new[] { "done" }, status.Beautify.SucceededPageUuids);

            // what viewing the page writes (MarkAiPageViewed's broadcast loads WPF)
            rig.Repo.MarkAiNotifyRead("pl", "done");
            status = await feed.GetProgramStatusAsync("pl");
            Assert.Equal(AiProgramDotKind.None, status.DotKind);
            Assert.Null(status.Beautify);
        }
    }
}
