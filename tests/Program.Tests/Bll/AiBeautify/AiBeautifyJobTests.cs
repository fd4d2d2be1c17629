using System.Text.Json;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using CloudPlatform.Standin;
using Config;
using Config.Models;
using Newtonsoft.Json;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Bll.AiBeautify
{
    [Collection(LocalDbCollection.Name)]
    public class AiBeautifyJobTests
    {
        [Fact]
        public async Task Submit_UploadsLocalImage_WaitsForTheCloud_LocalizesResult_AndLeavesPageReady()
        {
            using var rig = new AiBeautifyRig();

            // One image node and one text node; the angle brackets in the text check that the
            // localized HTML escapes them.
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", rig.Image("hero.png"), AiBeautifyRig.Text("Sale <50%>")));

            // Terminal() keeps only Ready, Failed and Cancelled events, so exactly one of those
            // must have been raised for the whole submit.
            var ready = Assert.Single(rig.Terminal());
            Assert.Equal((AiBeautifyTaskProgressKind.Ready, "pl", "pg"), (ready.Kind, ready.PlayListUuid, ready.PageUuid));
            // The single OSS object is the uploaded local image, holding the text that Image()
            // wrote.
            var upload = Assert.Single(rig.Cloud.OssObjects);
            Assert.Equal("bytes of hero.png", upload.Value);
            var submit = Assert.Single(rig.Cloud.Requests, r => r.Method == "POST" && r.Path.EndsWith("aigc/beautify"));
            // The submit body carries the polotno document as a JSON string inside JSON, hence the
            // double parse; the first child of the first page must point at the uploaded object's
            // URL, not at the local path.
            var polotno = JsonDocument.Parse(JsonDocument.Parse(submit.Body).RootElement.GetProperty("polotnoJsonText").GetString()!).RootElement;
            Assert.Equal(rig.Cloud.BaseUrl + "oss/" + upload.Key, polotno.GetProperty("pages")[0].GetProperty("children")[0].GetProperty("src").GetString());

            var row = rig.Repo.Get("pl", "pg");
            // After success the row is Ready, can revert and is flagged as an unread success, and
            // TaskId holds the cloud task id as a positive number.
            Assert.Equal((BeautifyStatus.Ready, 1, AiNotifyState.SucceededUnread), (row.BeautifyStatus, row.CanRevertToOriginal, row.AiNotifyState));
            Assert.True(long.Parse(row.TaskId) > 0);
            var html = File.ReadAllText(rig.Store.IndexHtmlPath("pl", "pg"));
            // Localizing must rewrite every cloud URL in index.html, and the single file in
            // ImagesDir must hold the same bytes that were uploaded.
            Assert.DoesNotContain(rig.Cloud.BaseUrl, html);
            Assert.Contains("Sale &lt;50%&gt;", html);
            Assert.Equal("bytes of hero.png", File.ReadAllText(Assert.Single(Directory.GetFiles(rig.Store.ImagesDir))));
            Assert.True(File.Exists(rig.Store.ResultJsonPath("pl", "pg")));
            // Both the shared task slot and the executor's in-process record must be released once
            // the run ends.
            Assert.False(rig.Slot.IsHeld);
            Assert.False(rig.Executor.IsRunningInProcess("pl", "pg"));
        }

        [Fact]
        public async Task PageQueryAndCommands_ReadThroughCache_RebuildNodes_MarkSaved_Copy_AndDelete()
        {
            using var rig = new AiBeautifyRig();
            await rig.Executor.SubmitAsync(AiBeautifyRig.Request("pl", "pg", rig.Image("hero.png"), AiBeautifyRig.Text("Hello")));

            // TryPeekCached reports whether the cache has an entry at all, so GetPage caches even
            // a missing page: before that call the peek fails, and after it the peek succeeds with
            // null.
            Assert.False(rig.Query.TryPeekCached("pl", "other", out _));
            Assert.Null(rig.Query.GetPage("pl", "other"));
            Assert.True(rig.Query.TryPeekCached("pl", "other", out var miss));
            Assert.Null(miss);
            Assert.Equal(BeautifyStatus.Ready, rig.Query.GetPage("pl", "pg").BeautifyStatus);
            // Nodes are rebuilt from the saved result in layer order, image then text; the image
            // points at a local file with the uploaded bytes and the text keeps font size 32.
            var nodes = rig.Query.LoadSubmitNodesFromLayers("pl", "pg");
            Assert.Equal(new[] { "image", "text" }, nodes.Select(n => n.Kind));
            Assert.Equal("bytes of hero.png", File.ReadAllText(nodes[0].LocalPath));
            Assert.Equal(("Hello", 32d), (nodes[1].Text, nodes[1].FontSize));

            // Copying to another playlist and page duplicates both the row and the localized
            // files.
            Assert.True(rig.Commands.CopyPageAssets("pl", "pg", "pl2", "pg2"));
            Assert.Equal(BeautifyStatus.Ready, rig.Query.GetPage("pl2", "pg2").BeautifyStatus);
            Assert.True(File.Exists(rig.Store.IndexHtmlPath("pl2", "pg2")));

            // Marking playlist pl saved makes pl/pg non-revertable (RevertToOriginal returns
            // false, CanRevertToOriginal becomes 0), while the copy in pl2 is unaffected and its
            // revert removes both the row and the page directory.
            Assert.True(rig.Commands.MarkAllSavedOrPublished("pl"));
            Assert.False(rig.Commands.RevertToOriginal("pl", "pg"));
            Assert.Equal(0, rig.Query.GetPage("pl", "pg").CanRevertToOriginal);
            Assert.True(rig.Commands.RevertToOriginal("pl2", "pg2"));
            Assert.Null(rig.Query.GetPage("pl2", "pg2"));
            Assert.False(Directory.Exists(rig.Store.PageDir("pl2", "pg2")));

            // UpsertPageImage stores the picture under its MD5 name; DeleteByPage must remove that
            // file as well as the row and the page directory.
            var png = rig.LocalFile("page.png", "png");
            Assert.True(rig.Commands.UpsertPageImage("pl", "pg", png));
            var md5 = rig.Query.GetPage("pl", "pg").PageImageMd5;
            Assert.True(File.Exists(rig.Store.PageImagePath(md5)));
            Assert.True(rig.Commands.DeleteByPage("pl", "pg"));
            Assert.Null(rig.Repo.Get("pl", "pg"));
            Assert.False(File.Exists(rig.Store.PageImagePath(md5)));
            Assert.False(Directory.Exists(rig.Store.PageDir("pl", "pg")));
        }

        [Fact]
        public void Rasterize_ReplacesReadyPagesWithTheirCapturedPicture_AndLeavesOthers()
        {
            using var rig = new AiBeautifyRig();
            // done gets a Ready row; plain has no row at all and must come out untouched.
            Guid done = Guid.NewGuid(), plain = Guid.NewGuid();
            rig.Row("pl", done.ToString(), BeautifyStatus.Ready, "7");
            var captures = new List<string>();
            // The rasterizer takes its page lookup, image upsert and image path as delegates from
            // the rig. Its capture callback records which pages it was asked for and returns a
            // local file with fixed text.
            var raster = new AiBeautifyRasterizer(rig.Query.GetPage, rig.Commands.UpsertPageImage, rig.Store.PageImagePath, (pl, page, _) =>
            {
                captures.Add(pl + "/" + page);
                return rig.LocalFile("capture.png", "captured");
            });
            var playList = new PlayListData
            {
                Uuid = "pl", Width = 1920, Height = 1080,
                SceneItems = new() { Scene(done, 5000), Scene(plain, 3000) },
            };

            // Works on serialized playlist JSON and returns the rewritten JSON.
            var json = raster.RasterizePlayListJson(JsonConvert.SerializeObject(playList), CancellationToken.None);

            Assert.Equal(new[] { "pl/" + done }, captures);
            var md5 = rig.Repo.Get("pl", done.ToString()).PageImageMd5;
            Assert.Equal("captured", File.ReadAllText(rig.Store.PageImagePath(md5)));
            var result = JsonConvert.DeserializeObject<PlayListData>(json);
            var container = Assert.Single(result.SceneItems[0].Page.WidgetContainers);
            var widget = Assert.Single(container.Contents.Widgets);
            // The captured page's containers are replaced by one AiBeautifyPageImage container
            // whose widget uses <md5>.png, keeps the scene duration of 5000 and carries the
            // playlist width as the string "1920".
            Assert.Equal(("AiBeautifyPageImage", md5 + ".png", 5000L, "1920"), (container.Name, widget.DataSource, widget.Duration, widget.Layout.width));
            Assert.Equal("original", Assert.Single(result.SceneItems[1].Page.WidgetContainers).Name);
        }

        [Fact]
        public async Task StatusFeed_AggregatesTheProgramsBeautifyAndResizePages()
        {
            using var rig = new AiBeautifyRig();
            // One running beautify, one credit-refused beautify with an unread notice, one
            // succeeded resize, and a running row in another playlist that the feed for pl must
            // ignore.
            rig.Row("pl", "running", BeautifyStatus.Running, "1");
            rig.Row("pl", "refused", BeautifyStatus.CreditRefused, notify: AiNotifyState.Unread);
            rig.Row("pl", "resized", BeautifyStatus.Success, kind: AiPageFeatureKind.Resize, notify: AiNotifyState.Unread);
            rig.Row("other", "x", BeautifyStatus.Running, "2");
            var feed = new AiStatusFeedService(rig.Repo);

            var status = await feed.GetProgramStatusAsync("pl");

            // The running beautify decides the dot kind, the credit-refused unread row is listed
            // under the beautify part's succeeded uuids, and the resize row goes to the resize
            // part.
            Assert.Equal(AiProgramDotKind.BeautifyRunning, status.DotKind);
            Assert.Equal(new[] { "running" }, status.Beautify.RunningPageUuids);
            Assert.Equal(new[] { "refused" }, status.Beautify.SucceededPageUuids);
            Assert.Equal(new[] { "resized" }, status.Resize.SucceededPageUuids);
            // A blank playlist uuid yields no status at all.
            Assert.Null(await feed.GetProgramStatusAsync(" "));
        }

        [Fact]
        public async Task Materialize_TurnsReadyPagesIntoTheirPageImage_WritesThumbnails_AndSavesOnce()
        {
            using var rig = new AiBeautifyRig();
            Guid ready = Guid.NewGuid(), busy = Guid.NewGuid();
            // Only the Ready page, which gets a page image below, should become a picture; the
            // Running page keeps its original container.
            rig.Row("pl", ready.ToString(), BeautifyStatus.Ready, "7");
            rig.Row("pl", busy.ToString(), BeautifyStatus.Running, "8");
            Assert.True(rig.Commands.UpsertPageImage("pl", ready.ToString(), rig.LocalFile("page.png", "png")));
            var md5 = rig.Repo.Get("pl", ready.ToString()).PageImageMd5;
            var playList = new PlayListData { Uuid = "pl", Width = 1920, Height = 1080, SceneItems = new() { Scene(ready, 4000), Scene(busy, 4000) } };
            var saved = new List<PlayListData>();
            var thumbnails = new ThumbnailWriter();
            // The save delegate records each saved playlist, and the loader always returns the
            // same PlayListData instance, so the assertions can inspect that object after the
            // call.
            var service = new AiBeautifyMaterializeService(rig.Repo, rig.Store, p => { saved.Add(p); return true; }, _ => playList);
            service.AttachThumbnailWriter(thumbnails);

            await service.MaterializeMarkedPlayListQueuedAsync("pl");

            // Exactly one save for the whole playlist, and it saves the loaded instance itself.
            Assert.Same(playList, Assert.Single(saved));
            var widget = Assert.Single(Assert.Single(playList.SceneItems[0].Page.WidgetContainers).Contents.Widgets);
            // DataSource is the image file name, while ShowPic is the full local path of the page
            // image.
            Assert.Equal((md5 + ".png", rig.Store.PageImagePath(md5)), (widget.DataSource, widget.ShowPic));
            Assert.Equal("original", Assert.Single(playList.SceneItems[1].Page.WidgetContainers).Name);
            // One thumbnail per materialized page, written from the page image path.
            Assert.Equal(new[] { (rig.Store.PageImagePath(md5), "pl", ready.ToString()) }, thumbnails.Written);
        }

        [Fact]
        public async Task StyleQuery_ListsStylesAndCompositionsInTheCurrentLanguage_AndCachesThem()
        {
            using var rig = new AiBeautifyRig();
            // The test expects blue to take its FR-fr name and bold its only en-us name, with a
            // missing icon becoming an empty string. Entries with no Type or with "Style" count as
            // styles. grid, a composition with no names, shows its id, and the "other" entry is
            // dropped.
            rig.Cloud.BeautifyStyles.AddRange(new[]
            {
                new CloudBeautifyStyle { Id = "blue", Icon = "https://cdn/blue.png", Names = { ["FR-fr"] = "Bleu", ["zh-cn"] = "蓝" } },
                new CloudBeautifyStyle { Id = "bold", Type = "Style", Names = { ["en-us"] = "Bold" } },
                new CloudBeautifyStyle { Id = "grid", Type = "composition" },
                new CloudBeautifyStyle { Id = "misc", Type = "other" },
            });
            var query = new AiBeautifyStyleQueryService(rig.Gateway);
            // The current language is process-wide static state, so it is saved here and restored
            // in finally.
            var before = CommonAppConfig.AppCurrentLanguage;
            try
            {
                CommonAppConfig.UpdateCurrentLanguage(LanguageType.FR);

                var (styles, compositions, error) = await query.GetAsync();
                // The second call must be served from the cache: only one styles request reaches
                // the cloud.
                await query.GetAsync();

                Assert.Null(error);
                Assert.Equal(new[] { ("blue", "Bleu", "https://cdn/blue.png"), ("bold", "Bold", "") }, styles.Select(s => (s.Id, s.DisplayName, s.IconUrl)));
                Assert.Equal(("grid", "grid"), (Assert.Single(compositions).Id, compositions[0].DisplayName));
                Assert.Single(rig.Cloud.Requests, r => r.Path.EndsWith("aigc/beautify/styles"));
            }
            finally
            {
                CommonAppConfig.UpdateCurrentLanguage(before);
            }
        }

        /// <summary>
        /// Records each Write call so the test can check which page images were turned into
        /// thumbnails.
        /// </summary>
        private sealed class ThumbnailWriter : IAiBeautifyPageThumbnailWriter
        {
            public List<(string Image, string PlayList, string Page)> Written { get; } = new();

            public void Write(string pageImagePath, string playListUuid, string pageUuid) => Written.Add((pageImagePath, playListUuid, pageUuid));
        }

        /// <summary>
        /// Each scene's page holds one container named "original", so tests can tell replaced pages
        /// from untouched ones.
        /// </summary>
        private static SceneData Scene(Guid uuid, long duration) => new()
        {
            Uuid = uuid,
            Duration = duration,
            Page = new PageData { WidgetContainers = new() { new WidgetContainerData { Name = "original" } }, Widgets = new() },
        };
    }
}
