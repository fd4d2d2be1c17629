/*
 * Checks the rules of PolotnoSceneTransformService and ColorUtil with persisting and media-library
 * registration turned off. One test maps a missing file and unreadable, null, page-less and
 * zero-width designs to their error codes. Another imports into a 2000x500 output, checking
 * centring, element-type handling, download-failure warnings, the order of progress phases and the
 * strict mode that fails on a download error. The colour test covers hex of three, six and eight
 * digits, rgb()/rgba(), the transparent keyword, and inputs that give null.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.PolotnoImport;
using Brireria.Core.Program.PolotnoImport.Builders;
using Brireria.Core.Program.PolotnoImport.Model;
using CloudPlatform.Standin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Core.PolotnoImport
{
    [Collection(LocalDbCollection.Name)]
    public class PolotnoImportRuleTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly string _dir;

        public PolotnoImportRuleTests()
        {
            _dir = Directory.CreateDirectory(Path.Combine(_appData.Folder, "design")).FullName;
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Records each progress report as (percent, phase) in arrival order, so the phase sequence
        /// and the final percent can be checked.
        /// </summary>
        private sealed class Phases : IProgress<PolotnoTransformProgress>
        {
            public readonly List<(int, PolotnoTransformPhase)> Seen = new();
            public void Report(PolotnoTransformProgress value) => Seen.Add((value.Percent, value.Phase));
        }

        private string Write(string name, string json)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>
        /// Turns off persisting and media-library registration and keeps the font and media caches
        /// under the test folder.
        /// </summary>
        private ImportSceneFromJsonOptions Options(bool failOnDownloadError = false, int? width = null, int? height = null, IProgress<PolotnoTransformProgress> progress = null) => new()
        {
            Persist = false,
            RegisterToMediaLibrary = false,
            FailOnDownloadError = failOnDownloadError,
            OutputWidth = width,
            OutputHeight = height,
            FontCacheDirectory = Path.Combine(_dir, "fonts"),
            MediaCacheDirectory = Path.Combine(_dir, "media"),
            Progress = progress,
        };

        [Fact]
        public async Task UnreadableOrEmptyDesignsFailWithTheirCodes()
        {
            var service = new PolotnoSceneTransformService();

            // Writes each JSON to a fresh file name and returns only the error code of its import.
            async Task<string> Code(string json) => (await service.ImportSceneFromJsonAsync(Write(Guid.NewGuid() + ".json", json), Options())).ErrorCode;

            Assert.Equal("FILE_NOT_FOUND", (await service.ImportSceneFromJsonAsync(Path.Combine(_dir, "none.json"), Options())).ErrorCode);
            Assert.Equal("JSON_PARSE_FAILED", await Code("{ not json"));
            // The literal null parses but holds no design, and gets the same code as broken text.
            Assert.Equal("JSON_PARSE_FAILED", await Code("null"));
            Assert.Equal("POLotno_EMPTY_PAGES", await Code("{\"width\":100,\"height\":100,\"pages\":[]}"));
            // A zero width fails the size check even though a page is present.
            Assert.Equal("INVALID_STORE_SIZE", await Code("{\"width\":0,\"height\":100,\"pages\":[{}]}"));
        }

        [Fact]
        public async Task DesignIsFittedIntoTheOutputAndFailedAssetsAreDroppedOrFailTheImport()
        {
            var png = Program.Tests.Core.Convert.ProgramSamples.Png(Path.Combine(_dir, "a.png"), 10, 10);

            using var cloud = new CloudPlatformStandin();
            // Nothing is mapped at this path on CloudPlatformStandin, so fetching it fails.
            var missing = cloud.BaseUrl + "cdn/missing.png";
            var path = Write("d.json", new JObject
            {
                ["width"] = 1000,
                ["height"] = 500,
                // The second page is ignored.
                ["pages"] = new JArray(
                    new JObject
                    {
                        ["children"] = new JArray(
                            new JObject { ["type"] = " IMAGE ", ["x"] = 0, ["y"] = 0, ["width"] = 500, ["height"] = 250, ["src"] = png },
                            new JObject { ["type"] = "image", ["x"] = 0, ["y"] = 0, ["width"] = 5, ["height"] = 5, ["src"] = missing },
                            new JObject { ["type"] = "figure" },
                            new JObject { ["type"] = "Figure" })
                    },
                    new JObject())
            }.ToString());
            var phases = new Phases();

            // A 2000x500 screen: the design keeps scale 1 and is centred with 500 px at each side.
            var result = await new PolotnoSceneTransformService().ImportSceneFromJsonAsync(path, Options(width: 2000, height: 500, progress: phases));

            Assert.True(result.Success, result.ErrorMessage);
            var containers = result.Value.Scene.Page.WidgetContainers;
            // The 5x5 image whose download failed is dropped and the figures are skipped, leaving
            // the first image as the only container.
            var only = Assert.Single(containers);
            Assert.Equal(("500", "0", "500", "250", 2000d), (only.Layout.x, only.Layout.y, only.Layout.width, only.Layout.height, only.Layout.screenWidth));
            // Types are trimmed and lower-cased: " IMAGE " imports as an image, and "figure" and
            // "Figure" are reported once as "figure".
            Assert.Equal(new[] { "figure" }, result.SkippedElementTypes);
            // Both warnings carry the failing URL: one for the skipped picture, one for the failed
            // media download.
            Assert.Contains("图片跳过（下载失败）: " + missing, result.Warnings);
            Assert.Contains("媒体下载失败: " + missing, result.Warnings);
            // A page with elements but no duration keeps 0.
            Assert.Equal(0L, result.Value.Scene.Duration.Value);
            // The playlist takes the output size given in the options, not the 1000x500 of the
            // design.
            Assert.Equal((2000d, 500d), (result.Value.SavedPlayList.Width, result.Value.SavedPlayList.Height));
            // Each of the six phases is reported exactly once, in this order, and the last report
            // is 100 percent.
            Assert.Equal(
                new[] { PolotnoTransformPhase.Parse, PolotnoTransformPhase.Validate, PolotnoTransformPhase.Fonts, PolotnoTransformPhase.Media, PolotnoTransformPhase.Convert, PolotnoTransformPhase.Complete },
                phases.Seen.Select(p => p.Item2));
            Assert.Equal(100, phases.Seen[^1].Item1);

            // The same design without an output size but with FailOnDownloadError set: the one
            // failed download turns the whole import into MEDIA_DOWNLOAD_FAILED.
            var strict = await new PolotnoSceneTransformService().ImportSceneFromJsonAsync(path, Options(failOnDownloadError: true));
            Assert.Equal((false, "MEDIA_DOWNLOAD_FAILED"), (strict.Success, strict.ErrorCode));

            // An empty page still plays for 10 s.
            var empty = await new PolotnoSceneTransformService().ImportSceneFromJsonAsync(
                Write("e.json", "{\"width\":100,\"height\":100,\"pages\":[{\"children\":[]}]}"), Options());
            Assert.Equal(10000L, empty.Value.Scene.Duration.Value);
        }

        [Fact]
        public void DesignColoursBecomeArgbHex()
        {
            // Three digits expand by doubling, so f,8,0 give FF,88,00; the alpha is FF when no
            // opacity is given.
            Assert.Equal("#FFFF8800", ColorUtil.ToArgbHex("#f80"));
            // Surrounding spaces are trimmed; opacity 0.5 gives alpha 0x80 (0.5 x 255 = 127.5,
            // taken as 128).
            Assert.Equal("#80112233", ColorUtil.ToArgbHex(" #112233 ", 0.5));
            // Eight digits are read as RRGGBBAA and moved to AARRGGBB; the opacity is not applied to them.
            Assert.Equal("#44112233", ColorUtil.ToArgbHex("#11223344", 0.5));
            // A channel over 255 comes out as FF, and the rgba alpha 0.5 gives 80.
            Assert.Equal("#80FF0000", ColorUtil.ToArgbHex("rgba(300, 0, 0, 0.5)"));
            // The function name is matched in any case; 0.25 x 255 = 63.75 comes out as alpha 0x40
            // (64).
            Assert.Equal("#4000FF00", ColorUtil.ToArgbHex("RGB(0,255,0)", 0.25));
            Assert.Equal("#00000000", ColorUtil.ToArgbHex("Transparent"));
            // Five digits is not an accepted length; named colours other than transparent give
            // null, as does blank input.
            Assert.Null(ColorUtil.ToArgbHex("#12345"));
            Assert.Null(ColorUtil.ToArgbHex("teal"));
            Assert.Null(ColorUtil.ToArgbHex("  "));
        }
    }
}
