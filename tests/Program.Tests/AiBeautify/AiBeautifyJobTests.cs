/*
 * Tests for the AI beautify pipeline: reading a result JSON into a payload, localizing its remote
 * fonts and images into a page folder, recovering a page's fonts, pulling layers out of HTML, and
 * the asset store's page folders and shared page images. A further test covers the cloud
 * transport. Each pipeline test builds its own AiBeautifyWorkspace in a using block; the tests
 * read its store, the requests made to its server, and its font registry. The transport test
 * changes the shared CommonAppConfig user, so it restores an empty user in finally.
 */
using System.Text.Json;
using Brireria.Core.AiBeautify.Api;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiCommon.Api;
using CloudPlatform.Standin;
using Config;
using Config.Models;
using Xunit;

namespace Program.Tests.AiBeautify
{
    public class AiBeautifyJobTests
    {
        /// <summary>
        /// Pl and Page are the playlist and page ids passed to every store and localizer call, so
        /// each test writes into one page folder.
        /// </summary>
        private const string Pl = "pl1";
        private const string Page = "pg1";

        [Fact]
        public void ResultDataParser_ReadsRenderHtmlAndManifest()
        {
            // The manifest mixes usable and malformed entries: a font with a numeric family, a
            // bare number among the fonts, and a text layer without src.
            var payload = AiBeautifyResultDataParser.TryParse(
                "{\"output\":{\"renderHtml\":\"<p>x</p>\",\"manifest\":{" +
                "\"fonts\":[{\"family\":\"Brand\",\"url\":\"https://cdn/b.ttf\"},{\"family\":7},3]," +
                "\"layers\":[{\"type\":\"image\",\"src\":\"https://cdn/a.png\"},{\"type\":\"text\"}]," +
                "\"canvas\":{\"width\":1080,\"height\":1920}}}}");

            Assert.Equal("<p>x</p>", payload.RenderHtml);
            // Three font entries yield two: the valid one keeps its values and the other kept
            // entry has neither family nor URL.
            Assert.Equal(new[] { ("Brand", "https://cdn/b.ttf"), (null, null) }, payload.Fonts.Select(f => (f.Family, f.Url)));
            Assert.Equal(new[] { ("image", "https://cdn/a.png"), ("text", null) }, payload.Layers.Select(l => (l.Type, l.Src)));
            Assert.Equal((1080, 1920), (payload.CanvasWidth, payload.CanvasHeight));
        }

        [Fact]
        public async Task LocalizeAsync_DownloadsFontsAndImages_RewritesHtml_WritesLayers()
        {
            using var ws = new AiBeautifyWorkspace();
            // ws.Url points at the workspace server, whose Requested list records each path asked
            // for, in order; no URL for x.css is ever requested.
            string font = ws.Url("cdn/brand.ttf"), hero = ws.Url("cdn/hero.png"), bg = ws.Url("cdn/bg.png");
            // The HTML arrives inside a markdown code fence with an @import. The manifest repeats
            // Brand as " brand " and adds a blank family, yet only brand.ttf is fetched, so
            // duplicate families (compared trimmed and case-insensitively) and blank families are
            // not downloaded.
            var payload = new AiBeautifyResultPayload
            {
                RenderHtml = "```html\n<html><head><style>@import url('" + ws.Url("cdn/x.css") + "');\n" +
                             "@font-face { font-family: 'Brand'; src: url('" + font + "'); }\n" +
                             ".bg { background: url(\"" + bg + "\"); }</style></head><body>" +
                             "<div class=\"bg\" data-canvas-w=\"1080\" data-canvas-h=\"1920\">" +
                             "<img data-eid=\"e1\" src=\"" + hero + "\" style=\"left:0;top:0;width:1080px;height:1920px;object-fit:cover\">" +
                             "<p data-eid=\"e2\" style=\"left:10px;top:20px;width:300px;height:40px;font-family:Brand;font-size:32px;color:#54576f\">Hello</p>" +
                             "</div></body></html>\n```",
                Fonts = new[]
                {
                    new AiBeautifyManifestFont { Family = "Brand", Url = font },
                    new AiBeautifyManifestFont { Family = " brand ", Url = ws.Url("cdn/other.ttf") },
                    new AiBeautifyManifestFont { Family = " ", Url = ws.Url("cdn/blank.ttf") },
                },
                Layers = new[] { new AiBeautifyManifestLayer { Type = "image", Src = hero } },
            };
            // SyncProgress is used so that every report is already in the list when the await
            // returns.
            var progress = new List<int>();

            var result = await ws.Localizer().LocalizeAsync(Pl, Page, payload, new SyncProgress(progress));

            Assert.True(result.Success);
            Assert.Equal(ws.Store.TempIndexHtmlPath(Pl, Page), result.TempIndexHtmlPath);
            Assert.Equal(new[] { "/cdn/brand.ttf", "/cdn/hero.png", "/cdn/bg.png" }, ws.Requested);
            // Three downloads report rounded percentages: 1/3 gives 33, 2/3 gives 67, 3/3 gives
            // 100, and a final 100 follows.
            Assert.Equal(new[] { 33, 67, 100, 100 }, progress);
            Assert.Equal(("Brand", "Brand Sans"), Assert.Single(ws.Fonts.Aliases));

            var html = File.ReadAllText(result.TempIndexHtmlPath);
            // Saved images keep their original name after a prefix and an underscore, so only the
            // suffix is matched; the fonts folder ends with exactly one file.
            var heroFile = Path.GetFileName(Assert.Single(Directory.GetFiles(ws.Store.ImagesDir, "*_hero.png")));
            var fontFile = Path.GetFileName(Assert.Single(Directory.GetFiles(ws.Store.FontsDir)));
            Assert.DoesNotContain(ws.Server.BaseUrl, html);
            Assert.StartsWith("<!DOCTYPE html>", html);
            // Rewritten references go up two folders (../../images, ../../fonts) from the temp
            // index.html, and no server URL survives.
            Assert.Contains("src=\"../../images/" + heroFile + "\"", html);
            Assert.Contains("url('../../fonts/" + fontFile + "')", html);
            // The CSS background becomes shorthand with center / cover no-repeat around the local
            // image.
            Assert.Contains("url('../../images/" + heroFile + "') center / cover no-repeat", html);
            Assert.DoesNotContain("@import", html);

            // layers.json sits beside the temp index.html; its image Src is an absolute path in
            // the images folder, unlike the relative path in the HTML.
            var layers = JsonSerializer.Deserialize<List<AiBeautifyLayer>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(result.TempIndexHtmlPath)!, "layers.json")))!;
            Assert.Equal(new[] { "e1", "e2" }, layers.Select(l => l.Id));
            Assert.Equal(Path.Combine(ws.Store.ImagesDir, heroFile), layers[0].Src);
            // The text layer takes its font, size and colour from the inline style: font-size:32px
            // becomes 32.
            Assert.Equal(("text", "Hello", "Brand", 32d, "#54576f"), (layers[1].Type, layers[1].Text, layers[1].Font, layers[1].FontSize!.Value, layers[1].Color));
        }

        [Fact]
        public async Task EnsurePageFontsAsync_ListsLocalFonts_AndRedownloadsMissingOnesFromResultJson()
        {
            using var ws = new AiBeautifyWorkspace();
            // The page's four @font-face rules cover the cases: Local exists on disk, Brand is
            // missing but listed lowercase in result.json, Known is missing but already known to
            // the registry, and Lost is missing with no source.
            var pageDir = ws.Store.PageDir(Pl, Page);
            Directory.CreateDirectory(pageDir);
            var here = Path.Combine(ws.Store.FontsDir, "here.ttf");
            File.WriteAllText(here, "font");
            File.WriteAllText(Path.Combine(pageDir, "index.html"),
                "<style>@font-face { font-family: 'Local'; src: url('../../fonts/here.ttf'); }\n" +
                "@font-face { font-family: \"Brand\"; src: url(\"../../fonts/gone.ttf\"); }\n" +
                "@font-face { font-family: 'Known'; src: url('../../fonts/known.ttf'); }\n" +
                "@font-face { font-family: 'Lost'; src: url('../../fonts/lost.ttf'); }</style>");
            ws.Fonts.Existing["Known"] = here;
            ws.Store.WriteResultJson(Pl, Page, "{\"output\":{\"renderHtml\":\"<p/>\",\"manifest\":{\"fonts\":[{\"family\":\"brand\",\"url\":\"" + ws.Url("cdn/brand.ttf") + "\"}]}}}");

            await ws.Localizer().EnsurePageFontsAsync(ws.Store.IndexHtmlPath(Pl, Page));

            var downloaded = Path.Combine(ws.Store.FontsDir, Path.GetFileName(Assert.Single(Directory.GetFiles(ws.Store.FontsDir, "*_brand.ttf"))));
            // Only Brand is fetched: the manifest match ignores case, and Known and Lost are not
            // downloaded.
            Assert.Equal(new[] { "/cdn/brand.ttf" }, ws.Requested);
            Assert.Equal(new[] { downloaded }, ws.Fonts.Registered);
            // Listed fonts carry full paths; Known and Lost are left out.
            Assert.Equal(new[] { ("Local", Path.GetFullPath(here)), ("Brand", downloaded) }, ws.Fonts.Listed);
        }

        [Fact]
        public void HtmlLayerParser_ExtractsImageAndTextLayers_InFirstSeenOrder()
        {
            // The second argument is the images root that relative image sources are resolved
            // against.
            var layers = AiBeautifyHtmlLayerParser.Parse(
                "<div data-eid='t1' style='left:1.5px;top:2px;width:50%;font-size:12px'>A <b>bold</b> &amp; more</div>" +
                "<img data-eid=\"i1\" src=\"images/sub/x.png\" style=\"left:0;top:0;width:100px;height:80px\"/>" +
                "<span data-eid=\"t1\" src=\"https://cdn/y.png\"></span>" +
                "<p data-eid=\"t2\">two</p><p data-eid=\"t2\">second</p>", "/root/images");

            // A repeated data-eid keeps the place of its first element, but the later element's
            // data wins: t1 becomes an image from the span and t2 takes the text "second".
            Assert.Equal(new[] { "t1", "i1", "t2" }, layers.Select(l => l.Id));
            Assert.Equal(("image", "https://cdn/y.png"), (layers[0].Type, layers[0].Src));
            // A relative src keeps only its file name under the images root, dropping images/sub.
            Assert.Equal(("image", Path.Combine("/root/images", "x.png"), 100d, 80d), (layers[1].Type, layers[1].Src, layers[1].Width, layers[1].Height));
            Assert.Equal(("text", "second"), (layers[2].Type, layers[2].Text));
        }

        [Fact]
        public void AssetStore_CommitsWithBackup_KeepsResultJson_CopiesAndDeletes()
        {
            using var ws = new AiBeautifyWorkspace();
            var store = ws.Store;
            // Committing swaps the temp folder in: old.txt is gone, result.json is carried over,
            // and neither the temp folder nor a .bak folder is left.
            ws.Store.WriteResultJson(Pl, Page, "{\"v\":1}");
            File.WriteAllText(Path.Combine(store.PageDir(Pl, Page), "old.txt"), "old");
            var temp = store.PrepareTempPageDir(Pl, Page);
            File.WriteAllText(Path.Combine(temp, "index.html"), "<p>new</p>");

            Assert.True(store.CommitTempPageDir(Pl, Page));

            var dir = store.PageDir(Pl, Page);
            Assert.Equal(new[] { "index.html", "result.json" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
            Assert.Equal("{\"v\":1}", File.ReadAllText(store.ResultJsonPath(Pl, Page)));
            Assert.False(Directory.Exists(temp));
            Assert.False(Directory.Exists(dir + ".bak"));

            // A sub.tmp folder and a new temp folder exist before copying; the copy must leave
            // sub.tmp behind.
            Directory.CreateDirectory(Path.Combine(dir, "sub.tmp"));
            store.PrepareTempPageDir(Pl, Page);
            store.CopyPageDir(Pl, Page, "pl2", "pg2");
            Assert.True(File.Exists(store.IndexHtmlPath("pl2", "pg2")));
            Assert.False(Directory.Exists(Path.Combine(store.PageDir("pl2", "pg2"), "sub.tmp")));

            // Deleting a page also removes its temp folder.
            store.DeletePageDir(Pl, Page);
            Assert.False(Directory.Exists(dir));
            Assert.False(Directory.Exists(store.PageTempDir(Pl, Page)));
        }

        [Fact]
        public void AssetStore_PageImages_AreSharedByContentMd5_AndReleasedWhenOrphaned()
        {
            using var ws = new AiBeautifyWorkspace();
            var png = Path.Combine(ws.Root, "shot.png");
            File.WriteAllText(png, "png");

            // The key is the lowercase hex MD5 of the file's bytes, and writing the same content
            // again returns the same key.
            var md5 = ws.Store.WritePageImageFromFile(png);

            Assert.Equal(Convert.ToHexString(System.Security.Cryptography.MD5.HashData("png"u8.ToArray())).ToLowerInvariant(), md5);
            Assert.Equal(md5, ws.Store.WritePageImageFromFile(png));
            // A use count of 1 keeps the image; a count of 0 deletes it, and the key is matched
            // after trimming and ignoring case.
            ws.Store.ReleasePageImageIfOrphan(md5.ToUpperInvariant(), 1);
            Assert.True(File.Exists(ws.Store.PageImagePath(md5)));
            ws.Store.ReleasePageImageIfOrphan(" " + md5.ToUpperInvariant() + " ", 0);
            Assert.False(File.Exists(ws.Store.PageImagePath(md5)));
        }

        /// <summary>Progress that records on the reporting thread (Progress&lt;T&gt; posts later).</summary>
        internal sealed class SyncProgress(List<int> values) : IProgress<int>
        {
            public void Report(int value) => values.Add(value);
        }
    }

    /// <summary>
    /// xUnit runs tests of one collection one at a time, which keeps the global user change from
    /// meeting other CommonAppConfig tests.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class AiBeautifyCloudTransportTests
    {
        [Fact]
        public async Task InvokeAsync_SendsJsonOnTheNodesAuthenticatedRoute_AndReturnsCompactBody()
        {
            using var cloud = new CloudPlatformStandin();
            CloudRequest seen = null;
            // The handler keeps the request so its authentication, headers and body can be checked
            // after the call.
            cloud.Map("POST", "v1/web-backend-service/aigc/beautify", r =>
            {
                seen = r;
                return CloudResponse.Ok(new { data = new { id = 42 } });
            });
            var token = new UserTokenModel { AccessToken = cloud.AccessToken };
            token.UpdateExpiresDate(3600);
            try
            {
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo { UserToken = token }, false);

                // The padded base URL shows it is trimmed; the node name must arrive as the Domain
                // header.
                var result = await AiBeautifyCloudApisTransport.InvokeAsync(" " + cloud.BaseUrl + " ", "node.example",
                    AiCommonHttpMethod.Post, "v1/web-backend-service/aigc/beautify", "{\"styleId\":\"s1\"}", CancellationToken.None);

                Assert.Equal(200, result.StatusCode);
                Assert.Equal("{\"data\":{\"id\":42}}", result.Body);
                Assert.True(seen.IsAuthenticated);
                Assert.Equal("node.example", seen.Header("Domain"));
                Assert.Equal("s1", JsonDocument.Parse(seen.Body).RootElement.GetProperty("styleId").GetString());
            }
            finally
            {
                // An empty user is restored so later tests do not run signed in.
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
            }
        }
    }
}
