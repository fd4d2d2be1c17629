using System.Text.Json;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Program.AiBeautify;
using Program.Tests.Bll.Cloud;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    /// <summary>
    /// The beautify entry's submit as the program joins it: the page's widgets become submit nodes,
    /// the bootstrapper composes the services on the signed-in node of the cloud stand-in, and the
    /// result is ready for the HTML editor. (The entry's overlay and dialogs are WPF and not run here.)
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class AiBeautifyEntryJobTests
    {
        [Fact]
        public async Task PageWidgets_AreSubmittedOnTheSignedInNode_AndTheResultOpensInTheEditorAssets()
        {
            using var appData = new TempAppData();
            TempAppData.NewDbAtVersion11(appData);
            using var session = new CloudSession();
            await session.SignInAsync();
            // The picture holds plain text, not image data: the test only compares these bytes
            // after upload and after the copy into the editor assets.
            var picture = Path.Combine(appData.Folder, "hero.png");
            File.WriteAllText(picture, "bytes of hero");
            var scene = new SceneData { Uuid = Guid.NewGuid(), Page = new PageData() };
            // Node positions add the container's offset to the widget's: this container at (100,
            // 50) with its widget at (0, 0) gives the node (100, 50).
            scene.Page.WidgetContainers.Add(Container(100, 50, Widget(MediaTypeEnum.PICTURE, 0, 0, 800, 600, w => w.OriginalDataSource = picture)));
            // Container (0, 700) plus widget (10, 20) gives the text node at (10, 720), as
            // asserted below.
            scene.Page.WidgetContainers.Add(Container(0, 700, Widget(MediaTypeEnum.RICH_TEXT, 10, 20, 600, 100, w =>
            {
                var rich = new RichTextInfo("Grand\nopening", 48);
                rich.Content.TextAttributes[0].TextInfo.Font.Family.Add("Brand Sans");
                w.Metadata = rich;
            })));
            // The video widget produces no node: only two nodes, image then text, are expected.
            scene.Page.WidgetContainers.Add(Container(0, 0, Widget(MediaTypeEnum.VIDEO, 0, 0, 10, 10, _ => { })));
            var page = scene.Uuid.ToString();

            var nodes = AiBeautifyPolotnoNodeBuilder.BuildNodes(scene);
            var runtime = AiBeautifyBootstrapper.Run();
            var events = new List<AiBeautifyTaskProgressEvent>();
            // The lock serializes additions in case progress is raised from more than one thread
            // during the submit.
            Action<AiBeautifyTaskProgressEvent> record = e => { lock (events) events.Add(e); };
            AiBeautifyServices.Task.ProgressChanged += record;
            try
            {
                await AiBeautifyServices.Task.SubmitAsync(new AiBeautifySubmitRequest
                {
                    PlayListUuid = "pl", PageUuid = page, CanvasWidth = 1920, CanvasHeight = 1080, Nodes = nodes, StyleId = "auto",
                });
            }
            finally
            {
                // Removed in finally so the handler stays off the shared task service even when
                // the submit throws.
                AiBeautifyServices.Task.ProgressChanged -= record;
            }

            // Nodes follow container order; the text node has no local path.
            Assert.Equal(new[] { ("image", picture, 100d, 50d), ("text", null, 10d, 720d) }, nodes.Select(n => (n.Kind, n.LocalPath, n.X, n.Y)));
            Assert.Equal(("Grand\nopening", "Brand Sans", (double?)48), (nodes[1].Text, nodes[1].FontFamily, nodes[1].FontSize));
            Assert.Equal(AiBeautifyTaskProgressKind.Ready, events.Last().Kind);
            // The picture is the only upload, and its stored value is the file's contents.
            var upload = Assert.Single(session.Cloud.OssObjects);
            Assert.Equal("bytes of hero", upload.Value);
            var submit = Assert.Single(session.Cloud.Requests, r => r.Method == "POST" && r.Path.EndsWith("aigc/beautify"));
            // The submit body's polotnoJsonText property is itself a JSON string, so it is parsed
            // a second time to reach the page children.
            var children = JsonDocument.Parse(JsonDocument.Parse(submit.Body).RootElement.GetProperty("polotnoJsonText").GetString()!)
                .RootElement.GetProperty("pages")[0].GetProperty("children");
            // The submitted image points at the uploaded object's key, not at the local file path.
            Assert.EndsWith("oss/" + upload.Key, children[0].GetProperty("src").GetString());
            Assert.Equal("Grand\nopening", children[1].GetProperty("text").GetString());
            Assert.Equal(BeautifyStatus.Ready, AiBeautifyServices.PageQuery.GetPage("pl", page).BeautifyStatus);

            var assets = runtime.EditorAssets.GetPageAssets("pl", page);
            Assert.Contains("Grand", File.ReadAllText(assets.IndexHtmlPath));
            // The page directory lies inside the resource root.
            Assert.StartsWith(assets.ResourceRoot, assets.PageDirectory);
            var copied = await runtime.EditorMedia.CopyImageAsync(assets, picture, CancellationToken.None);
            // The copied image's path is relative to the page directory, so it is joined with that
            // directory to read it back.
            Assert.StartsWith("../../images/", copied.RelativePath);
            Assert.Equal("bytes of hero", File.ReadAllText(Path.Combine(assets.PageDirectory, copied.RelativePath)));
        }

        /// <summary>
        /// Every container is 800 × 600; only its position varies, and layout values are stored as
        /// strings.
        /// </summary>
        private static WidgetContainerData Container(int x, int y, WidgetData widget)
        {
            var container = new WidgetContainerData { Uuid = Guid.NewGuid(), Layout = new Layout { x = x.ToString(), y = y.ToString(), width = "800", height = "600" } };
            container.Contents.Widgets.Add(widget);
            return container;
        }

        /// <summary>
        /// The fill callback runs after type and layout are set, so each caller adds only its
        /// source path or rich-text metadata.
        /// </summary>
        private static WidgetData Widget(MediaTypeEnum type, int x, int y, int width, int height, Action<WidgetData> fill)
        {
            var widget = new WidgetData { Type = type.ToString() };
            widget.Layout = new Layout { x = x.ToString(), y = y.ToString(), width = width.ToString(), height = height.ToString() };
            fill(widget);
            return widget;
        }
    }
}
