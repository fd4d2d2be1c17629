/*
 * Checks four separate AI-beautify rules: the media filter's scan and delete order, the mapping of
 * result layers to nodes, the per-list session locks, and the page-duration adapter's range and
 * event forwarding. DurationSource stands in for a page: it records every written value and raises
 * its change event only when a test asks, so the adapter's writes and its unsubscription can be
 * seen directly.
 */
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    public class AiBeautifyPageRuleTests
    {
        private static WidgetContainerData Container(params WidgetData[] widgets)
        {
            var container = new WidgetContainerData { Uuid = Guid.NewGuid() };
            foreach (var widget in widgets)
                container.Contents.Widgets.Add(widget);
            return container;
        }

        private static WidgetData[] Widgets(MediaTypeEnum type, int count) =>
            Enumerable.Range(0, count).Select(_ => new WidgetData { Type = type.ToString() }).ToArray();

        [Fact]
        public void MediaFilter_KeepsFourteenPictures_TrimmingTheFullestContainersFirst_AndDeletesUnsupportedMediaBeforeSaving()
        {
            // Eighteen pictures in all, ten plus eight, against a limit of fourteen, leaves four
            // to trim.
            var a = Widgets(MediaTypeEnum.PICTURE, 10);
            var b = Widgets(MediaTypeEnum.PICTURE, 8);
            // Only the video counts as unsupported; the rich-text widget is kept.
            var video = new WidgetData { Type = "video" };
            var text = new WidgetData { Type = "rich_text" };
            var scene = new SceneData { Page = new PageData() };
            scene.Page.WidgetContainers.Add(Container(a));
            scene.Page.WidgetContainers.Add(Container(b.Append(video).Append(text).ToArray()));
            var filter = new AiBeautifyMediaFilter();

            var scan = filter.Scan(scene);
            var steps = new List<string>();
            // The callbacks log the order the filter takes: each deleted id, then the empty step,
            // then the save.
            filter.ApplyDeletes(scene, scan, id => steps.Add(id), () => steps.Add("empty"), () => steps.Add("save"));

            Assert.True(scan.HasUnsupported && scan.HasOverflowImages);
            Assert.Equal(new[] { video.Uuid.ToString() }, scan.UnsupportedWidgetIds);
            // The four trimmed pictures alternate between the two containers, each taken from the
            // front.
            Assert.Equal(new[] { a[0], b[0], a[1], b[1] }.Select(w => w.Uuid.ToString()), scan.OverflowImageWidgetIds);
            Assert.Equal(new[] { video.Uuid.ToString() }.Concat(scan.OverflowImageWidgetIds).Append("empty").Append("save"), steps);
            Assert.False(filter.Scan(new SceneData()).HasUnsupported);
            // Exactly fourteen pictures is not an overflow, so the limit is inclusive.
            Assert.False(filter.Scan(new SceneData { Page = new PageData { WidgetContainers = { Container(Widgets(MediaTypeEnum.PICTURE, 14)) } } }).HasOverflowImages);
        }

        [Fact]
        public void LayerNodes_KeepImageAndTextLayersInOrder_ButAnUnresolvableImageEmptiesTheWholeList()
        {
            // GetTempFileName creates a real file, so this path resolves as a local image; finally
            // deletes it.
            var local = Path.GetTempFileName();
            try
            {
                // Type matching ignores case ("Image"), a shape layer is dropped, and a text layer
                // without text gives an empty string.
                var layers = new List<AiBeautifyLayer>
                {
                    new() { Type = "Image", Src = "https://cdn/a.png", Left = 1, Top = 2, Width = 3, Height = 4 },
                    new() { Type = "shape" },
                    new() { Type = "text", Font = "Brand", FontSize = 30 },
                    new() { Type = "image", Src = local },
                };

                var nodes = AiBeautifyLayerNodeBuilder.BuildNodes(layers);

                Assert.Equal(new[] { ("image", "https://cdn/a.png", (string)null, (string)null), ("text", null, null, ""), ("image", null, local, null) },
                    nodes.Select(n => (n.Kind, n.CloudUrl, n.LocalPath, n.Text)));
                Assert.Equal(("Brand", (double?)30), (nodes[1].FontFamily, nodes[1].FontSize));
                // One local image whose file is missing empties the whole result, not just its own
                // node.
                Assert.Empty(AiBeautifyLayerNodeBuilder.BuildNodes(layers.Append(new AiBeautifyLayer { Type = "image", Src = local + ".gone" }).ToList()));
                // A blank source counts as unresolvable as well.
                Assert.Empty(AiBeautifyLayerNodeBuilder.BuildNodes(new[] { layers[0], new AiBeautifyLayer { Type = "image", Src = " " } }));
            }
            finally
            {
                File.Delete(local);
            }
        }

        [Fact]
        public void SessionLocks_AreExactAndNeverHeldForBlankIds()
        {
            AiBeautifyListLockHelper.SetSessionLock("PL-1", true);
            // A blank id is never locked, as the check below shows.
            AiBeautifyListLockHelper.SetSessionLock(" ", true);
            try
            {
                Assert.True(AiBeautifyListLockHelper.HasSessionLock("PL-1"));
                // Lookup is case-sensitive: "pl-1" is not "PL-1".
                Assert.False(AiBeautifyListLockHelper.HasSessionLock("pl-1"));
                Assert.False(AiBeautifyListLockHelper.HasSessionLock(" "));
                // While PL-1 is locked, ComputeEnabled(true) still returns false.
                Assert.False(AiBeautifyListLockHelper.ComputeEnabled(true));
            }
            finally
            {
                // Released in finally because the locks are static and would otherwise leak into
                // other tests.
                AiBeautifyListLockHelper.SetSessionLock("PL-1", false);
            }

            Assert.False(AiBeautifyListLockHelper.HasSessionLock("PL-1"));
        }

        private sealed class DurationSource : IAiBeautifyPageDurationSource
        {
            public long? CurrentDurationMilliseconds { get; set; }
            public List<long> Written { get; } = new();
            public event EventHandler DurationChanged;

            /// <summary>
            /// Accepts every value and records it, so Written shows exactly what the adapter passed
            /// on.
            /// </summary>
            public bool TrySetDurationMilliseconds(long duration, out string errorCode)
            {
                Written.Add(duration);
                errorCode = null;
                return true;
            }

            public void Change() => DurationChanged?.Invoke(this, EventArgs.Empty);
        }

        [Fact]
        public void PageDuration_IsWrittenInWholeMillisecondsWithinOneSecondTo23h59m59s_AndStopsFollowingTheSourceWhenDisposed()
        {
            var source = new DurationSource();
            var adapter = new AiBeautifyPageDurationAdapter(source);
            var changes = 0;
            adapter.DurationChanged += (_, _) => changes++;

            // A source with no duration reads as zero.
            Assert.Equal(TimeSpan.Zero, adapter.CurrentDuration);
            // Fractions of a millisecond are dropped: 1500.7 ms is written as 1500.
            Assert.True(adapter.TrySetDuration(TimeSpan.FromMilliseconds(1500.7), out _));
            // The upper bound, 23:59:59, is accepted and written as 86,399,000 ms.
            Assert.True(adapter.TrySetDuration(new TimeSpan(23, 59, 59), out _));
            // 999 ms and one day are both rejected with DURATION_OUT_OF_RANGE and never reach the
            // source.
            Assert.False(adapter.TrySetDuration(TimeSpan.FromMilliseconds(999), out var tooShort));
            Assert.False(adapter.TrySetDuration(TimeSpan.FromDays(1), out _));
            Assert.Equal("DURATION_OUT_OF_RANGE", tooShort);
            Assert.Equal(new[] { 1500L, 86_399_000L }, source.Written);
            source.Change();
            adapter.Dispose();
            // A second Dispose does nothing, and after disposal the source's changes are no longer
            // forwarded, so only the first change is counted.
            adapter.Dispose();
            source.Change();
            Assert.Equal(1, changes);
        }
    }
}
