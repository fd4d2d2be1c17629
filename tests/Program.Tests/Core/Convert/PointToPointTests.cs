/*
 * Checks PointToPointConverter when the program's size equals the screen's. Paged text widgets go
 * to an IGrabTextCaptureService as tasks and are replaced by picture groups of the drawn pages,
 * while scrolling text stays as text. The constructor makes sure a capture-tool file exists at the
 * expected path, and Dispose removes it only if the constructor created it. PagingCapture records
 * every task and writes two page files next to each task's output path. Conversions run through
 * OnWorker on pool threads. A shared batch key lets two conversions of one program share a single
 * drawing.
 */
using System.Collections.Concurrent;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Config;
using Newtonsoft.Json.Linq;
using Nova.GrabText;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.Core.Convert
{
    /// <summary>
    /// Text drawn by the capture tool replaces text windows when the program is pixel for pixel
    /// the device. The tool is a host program; here a fake draws two pages per text.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PointToPointTests : IDisposable
    {
        /// <summary>
        /// TempAppData is disposed last in Dispose, after the tool file is handled.
        /// </summary>
        private readonly TempAppData _appData = new();
        /// <summary>
        /// The tool path is read once per test instance, and the constructor and Dispose both use
        /// it.
        /// </summary>
        private readonly string _exe = CommonFolderHelper.GetGrabTextExePath();
        private readonly bool _exeAdded;

        public PointToPointTests()
        {
            // Remembered so Dispose deletes the file only when this instance created it, never an
            // existing tool.
            _exeAdded = !File.Exists(_exe);
            if (_exeAdded)
            {
                // An empty file is enough here: PagingCapture, not the tool, does the drawing.
                File.WriteAllText(_exe, "");
            }
        }

        public void Dispose()
        {
            if (_exeAdded)
            {
                File.Delete(_exe);
            }
            _appData.Dispose();
        }

        /// <summary>
        /// Page two is written before page one, so the page-one-first order checked later cannot
        /// come from write order.
        /// </summary>
        private sealed class PagingCapture : IGrabTextCaptureService
        {
            /// <summary>
            /// A concurrent queue, because the batch test runs two conversions at once and both may
            /// call CaptureAsync.
            /// </summary>
            public ConcurrentQueue<GrabTextTask> Tasks { get; } = new();

            public Task<GrabTextResult> CaptureAsync(GrabTextRequest request, IProgress<GrabTextProgress> progress = null, CancellationToken cancellationToken = default)
            {
                foreach (var task in request.Tasks)
                {
                    Tasks.Enqueue(task);
                    // The stem is OutputPath without its extension; pages are written as
                    // stem_001.png and stem_002.png, each holding its page label and the task id.
                    var stem = Path.Combine(Path.GetDirectoryName(task.OutputPath), Path.GetFileNameWithoutExtension(task.OutputPath));
                    File.WriteAllText(stem + "_002.png", "page two " + task.TaskId);
                    File.WriteAllText(stem + "_001.png", "page one " + task.TaskId);
                }
                // The fake reports every task as successful, with one result per requested task.
                return Task.FromResult(new GrabTextResult
                {
                    Status = GrabTextRunStatus.Completed,
                    Succeeded = request.Tasks.Count,
                    Tasks = request.Tasks.Select(t => new GrabTextTaskResult { TaskId = t.TaskId, Success = true }).ToList()
                });
            }
        }

        /// <summary>As the publish worker runs it: on a thread with no synchronization context.</summary>
        private static Task OnWorker(Action convert) => Task.Run(() =>
        {
            SynchronizationContext.SetSynchronizationContext(null);
            convert();
        });

        private static WidgetData Text(SwitchingType style)
        {
            var info = new RichTextInfo("Opening hours\n9:00 - 18:00", 32);
            info.Content.DisplayStyle.Type = style;
            // RemainDuration 3000 becomes the Duration of each drawn page, as checked below.
            info.Content.DisplayStyle.PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = 3000 };
            info.Content.DisplayStyle.ScrollAttributes = new ScrollAttributes();
            info.Content.DisplayStyle.ScrollAttributes.Effect.Speed = 2;
            // The text fills its container, so the container's pixel size decides the drawing
            // size.
            var text = new WidgetData { Type = MediaTypeEnum.ARCH_TEXT.ToString(), Duration = 10000, Layout = Layout("0%", "0%", "100%", "100%") };
            text.Metadata = info;
            return text;
        }

        /// <summary>
        /// The paging text sits in an 800x100 window at 100,200; the scrolling text sits in a
        /// 1920x180 strip at the bottom.
        /// </summary>
        private static PlayListData Program(out WidgetData paging, out WidgetData scrolling)
        {
            paging = Text(SwitchingType.PAGE_SWITCH);
            scrolling = Text(SwitchingType.SCROLL);
            // At 1920x1080, the playlist size matches the default Screen, which is what lets
            // drawing happen.
            return PlayList("pl-p2p", "Notice", Scene("p1", 10000,
                Container(Layout("100", "200", "800", "100"), paging),
                Container(Layout("0", "900", "1920", "180"), scrolling)));
        }

        [Fact]
        public void PagedTextBecomesAPictureGroupOfTheDrawnPagesAndScrollingTextStays()
        {
            var capture = new PagingCapture();
            var playList = Program(out var paging, out var scrolling);

            // Wait blocks the test until the worker thread has finished converting.
            OnWorker(() => ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal, capture)
                .PointToPointConverter(playList, Screen(), CancellationToken.None)).Wait();

            // Only the paged text is drawn, at the pixel size of its window.
            var task = Assert.Single(capture.Tasks);
            // The task id is the widget's Uuid.
            Assert.Equal(paging.Uuid.ToString(), task.TaskId);
            var content = JObject.Parse(task.ContentJson);
            // The drawn content is placed at 0,0 at its window's pixel size; its position on
            // screen is left out.
            Assert.Equal(("ARCH_TEXT", 0, 0, 800, 100), ((string)content["type"], (int)content["layout"]["x"], (int)content["layout"]["y"], (int)content["layout"]["width"], (int)content["layout"]["height"]));

            // Its pages come back in page order, each shown for the page-switch time.
            Assert.Equal((MediaTypeEnum.PICTURE_GROUP.ToString(), MediaTypeEnum.ARCH_TEXT.ToString()), (paging.Type, paging.OriginalType));
            var pages = paging.GetMetadata<RichTextInfo>().PictureListSource;
            // Substring(0, 8) keeps "page one" or "page two" and drops the task id the fake
            // appended.
            Assert.Equal(new[] { "page one", "page two" }, pages.Select(p => File.ReadAllText(p.OriginalDataSource).Substring(0, 8)));
            // Each page's upload name is the md5 of its drawn file plus ".png".
            Assert.All(pages, p => Assert.Equal((3000L, FileManager.GetMD5WithFilePath(p.OriginalDataSource, false) + ".png"), (p.Duration, p.DataSource)));
            // The metadata still says PAGE_SWITCH after the widget type changed.
            Assert.Equal(SwitchingType.PAGE_SWITCH, paging.GetMetadata<RichTextInfo>().Type);
            Assert.Equal(MediaTypeEnum.ARCH_TEXT.ToString(), scrolling.Type);
        }

        [Fact]
        public void ABatchDrawsOnceAndOnlyWhenTheProgramMatchesTheScreen()
        {
            var capture = new PagingCapture();
            // A unique batch key keeps this batch apart from any other.
            var batch = "batch-" + Guid.NewGuid().ToString("N");
            var converter = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Normal, capture);
            var first = Program(out var firstText, out _);
            // A copy, so each conversion changes its own widgets and both results can be checked.
            var second = iJsonConvert.CopyObject(first);

            // The same program sent to two screens in one batch: the second reuses the pages.
            Task.WaitAll(
                OnWorker(() => converter.PointToPointConverter(first, Screen(), CancellationToken.None, batch)),
                OnWorker(() => converter.PointToPointConverter(second, Screen(), CancellationToken.None, batch)));
            // Two concurrent conversions in one batch produced exactly one capture task.
            Assert.Single(capture.Tasks);
            Assert.Equal(MediaTypeEnum.PICTURE_GROUP.ToString(), firstText.Type);
            Assert.Equal(MediaTypeEnum.PICTURE_GROUP.ToString(), second.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0].Type);

            // A screen of another size keeps the text for the device to draw.
            var scaled = Program(out var scaledText, out _);
            // A new uuid and no batch key, so nothing drawn earlier is reused.
            scaled.Uuid = "pl-other";
            OnWorker(() => converter.PointToPointConverter(scaled, Screen(1280, 720), CancellationToken.None)).Wait();
            // The 1920x1080 program does not match the 1280x720 screen, so no new task is queued.
            Assert.Single(capture.Tasks);
            Assert.Equal(MediaTypeEnum.ARCH_TEXT.ToString(), scaledText.Type);
        }
    }
}
