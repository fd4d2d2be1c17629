/*
 * Imports a one-page design JSON end to end with PolotnoImportService, then checks the saved
 * playlist, its scene and the media store. The test writes one 400x200 image as both PNG and GIF
 * and serves an SVG from CloudPlatformStandin. The design holds an image, the remote SVG, a group
 * of an image and a timed GIF, and a video. After the import, the playlist is read back through
 * PlayListManager and the containers are inspected in z-order. Each test instance gets its own
 * temp app-data folder and database, which Dispose removes.
 */
using Brireria.Core.Program;
using Brireria.Core.Program.PolotnoImport;
using Brireria.Core.Program.PolotnoImport.Model;
using CloudPlatform.Standin;
using Newtonsoft.Json.Linq;
using Program.Tests.DB;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Program.Tests.Core.PolotnoImport
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so imports here do not overlap with the
    /// other tests of that collection.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class PolotnoImportJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh temp folder;
        /// Dispose removes it.
        /// </summary>
        private readonly TempAppData _appData = new();

        public PolotnoImportJobTests()
        {
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        [Fact]
        public async Task DesignJsonBecomesASavedScene()
        {
            var dir = Directory.CreateDirectory(Path.Combine(_appData.Folder, "design")).FullName;
            var png = Path.Combine(dir, "photo.png");
            // The GIF holds the same 400x200 image as the PNG, saved in a second format.
            var gif = Path.Combine(dir, "spin.gif");
            using (var image = new Image<Rgba32>(400, 200))
            {
                image.SaveAsPng(png);
                image.SaveAsGif(gif);
            }

            // The template's vector badge comes from the cloud.
            using var cloud = new CloudPlatformStandin();
            // The SVG is the design's only http source, and the import is expected to count
            // exactly one downloaded image.
            cloud.Map("GET", "cdn/badge.svg", _ => new CloudResponse { Body = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"8\" height=\"8\"/>" });
            static JObject El(string id, string type, int x, int y, int w, int h, object src)
                => new() { ["id"] = id, ["type"] = type, ["x"] = x, ["y"] = y, ["width"] = w, ["height"] = h, ["src"] = JToken.FromObject(src) };
            var group = El("g1", "group", 0, 300, 300, 200, "");
            var spin = El("c2", "gif", 200, 400, 100, 100, gif);
            // Seconds in the design; the GIF widget is expected to carry 2500 ms.
            spin["duration"] = 2.5;
            // The children span (0,300)-(100,400) and (200,400)-(300,500). Their union is the
            // group box (0,300,300,200), and the GIF's place inside it is (200-0, 400-300) =
            // (200,100), second in the group.
            group["children"] = new JArray(El("c1", "image", 0, 300, 100, 100, png), spin);
            // One 1000x500 page whose 4999.6 ms is expected back as 5000 ms; the video element is
            // listed as skipped and gets no container.
            var design = new JObject
            {
                ["width"] = 1000,
                ["height"] = 500,
                ["pages"] = new JArray(new JObject
                {
                    ["id"] = "p1",
                    ["duration"] = 4999.6,
                    ["children"] = new JArray(
                        El("i1", "image", 500, 0, 500, 250, png),
                        El("s1", "svg", 500, 250, 100, 100, cloud.BaseUrl + "cdn/badge.svg"),
                        group,
                        El("v1", "video", 0, 0, 10, 10, "clip.mp4"))
                })
            };
            var jsonPath = Path.Combine(dir, "design.json");
            File.WriteAllText(jsonPath, design.ToString());

            var imported = await new PolotnoImportService().ImportFromFileAsync(jsonPath, new PolotnoImportOptions
            {
                ProgramName = "Spring sale",
                FontCacheDirectory = Path.Combine(dir, "fonts"),
                MediaCacheDirectory = Path.Combine(dir, "media"),
            });

            Assert.True(imported.Success, imported.ErrorMessage);
            Assert.Equal(new[] { "video" }, imported.SkippedElementTypes);
            Assert.Equal(1, imported.DownloadedImageCount);
            // Saved as a playlist of the design's size, one scene of 5 s.
            var saved = PlayListManager.Instance.QueryPlayList(imported.PlayList.Uuid);
            Assert.Equal(("Spring sale", 1000d, 500d, 1), (saved.Name, saved.Width, saved.Height, saved.SceneItems.Count));
            var scene = imported.Scene;
            Assert.Equal((5000L, 1000, 500), (scene.Duration.Value, scene.PolotnoDesignWidth.Value, scene.PolotnoDesignHeight.Value));
            var containers = scene.Page.WidgetContainers;
            // One container per kept element, in element order: image, SVG, group; the skipped
            // video leaves no gap in the z-order.
            Assert.Equal(new[] { 1, 2, 3 }, containers.Select(c => c.ZOrder));
            // Pictures are copied into the media folder under their md5 and entered in the media store.
            var picture = containers[0].Contents.Widgets[0];
            // The widget's DataSource is only the file name of the copy that OriginalDataSource
            // points to.
            Assert.Equal(("PICTURE", Path.GetFileName(picture.OriginalDataSource)), (picture.Type, picture.DataSource));
            Assert.Equal((new FileInfo(png).Length, "photo.png"), (picture.FileSize, picture.Name));
            Assert.True(File.Exists(picture.OriginalDataSource));
            Assert.Single(new Brireria.Core.Program.DbAccess.Media.MediaStoreDataAccess().Select(m => m.FilePath == picture.OriginalDataSource));
            Assert.EndsWith(".svg", containers[1].Contents.Widgets[0].OriginalDataSource);
            // The group becomes one container over its children's box; each child keeps its place in it.
            var members = containers[2].Contents.Widgets;
            Assert.Equal(("0", "300", "300", "200"), (containers[2].Layout.x, containers[2].Layout.y, containers[2].Layout.width, containers[2].Layout.height));
            Assert.Equal(("GIF", 2500L, "200", "100", 2), (members[1].Type, members[1].Duration, members[1].Layout.x, members[1].Layout.y, members[1].ZOrder));
        }
    }
}
