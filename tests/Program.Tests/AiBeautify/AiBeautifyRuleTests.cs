/*
 * Checks the beautify pipeline one stage at a time. The stages are parsing cloud result data,
 * localizing images and fonts into the asset store, stripping CSS at-rules and normalising the
 * returned HTML, reading positioned layers back out, guarding asset-store paths and page keys, and
 * the cloud transport's refusals. Localize tests run in a workspace with a temporary root and a
 * local file server. They check both the failure kind and that no temporary or downloaded file is
 * left behind.
 */
using AngleSharp.Html.Parser;
using Brireria.Core.AiBeautify.Api;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using CloudPlatform.Standin;
using Xunit;

namespace Program.Tests.AiBeautify
{
    public class AiBeautifyRuleTests
    {
        /// <summary>
        /// Passes no downloaded images to the processor.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoImages = new Dictionary<string, string>();

        /// <summary>
        /// Runs the document processor with no images and, unless fonts are given, no fonts.
        /// </summary>
        private static string Process(string html, IReadOnlyCollection<AiBeautifyLocalizedFont> fonts = null)
            => new AiBeautifyHtmlDocumentProcessor().Process(html, NoImages, fonts ?? Array.Empty<AiBeautifyLocalizedFont>());

        // ---- result data: everything that is not a usable result is null ----

        [Theory]
        [InlineData("")]
        [InlineData("{not json")]
        [InlineData("{\"output\":\"x\"}")]
        [InlineData("{\"output\":{\"renderHtml\":\"  \",\"manifest\":{\"fonts\":[]}}}")]
        [InlineData("{\"output\":{\"renderHtml\":42}}")]
        public void ResultDataParser_NoUsableHtml_IsNull(string json) => Assert.Null(AiBeautifyResultDataParser.TryParse(json));

        [Fact]
        public void ResultDataParser_CanvasTakesWholeNumbersOnly_AndManifestIsOptional()
        {
            // A fractional width and a height given as a string are both rejected, so each size
            // stays null rather than being rounded or parsed.
            var payload = AiBeautifyResultDataParser.TryParse("{\"output\":{\"renderHtml\":\"<p/>\",\"manifest\":{\"canvas\":{\"width\":1080.5,\"height\":\"1920\"}}}}");
            Assert.Equal((null, null), (payload.CanvasWidth, payload.CanvasHeight));
            // Without a manifest the payload still parses, with an empty font list rather than
            // null.
            Assert.Empty(AiBeautifyResultDataParser.TryParse("{\"output\":{\"renderHtml\":\"<p/>\"}}").Fonts);
        }

        // ---- localize: fail kinds, clean-up and the shared cache ----

        [Theory]
        [InlineData(404, AiBeautifyLocalizeFailKind.SourceExpired)]
        [InlineData(410, AiBeautifyLocalizeFailKind.SourceExpired)]
        [InlineData(403, AiBeautifyLocalizeFailKind.SourceExpired)]
        [InlineData(500, AiBeautifyLocalizeFailKind.Retryable)]
        public async Task Localize_FailedImageOrFontDownload_GivesKind_AndLeavesNothingBehind(int status, AiBeautifyLocalizeFailKind kind)
        {
            using var ws = new AiBeautifyWorkspace();
            // Each status is tried once as an image in the HTML and once as a manifest font,
            // because both kinds of download must map status codes the same way.
            foreach (var asFont in new[] { false, true })
            {
                // The workspace server answers /status/{code}/... with that code, so the URL alone
                // decides the response.
                var url = ws.Url($"status/{status}/{(asFont ? "f.ttf" : "a.png")}");
                var payload = new AiBeautifyResultPayload
                {
                    RenderHtml = asFont ? "<p>x</p>" : $"<img src=\"{url}\">",
                    Fonts = asFont ? new[] { new AiBeautifyManifestFont { Family = "F", Url = url } } : Array.Empty<AiBeautifyManifestFont>(),
                };

                var result = await ws.Localizer().LocalizeAsync("pl", "pg", payload);

                Assert.Equal((false, kind), (result.Success, result.FailKind));
                // After a failure the page's temp directory is gone, and the shared image or font
                // folder holds no partial file.
                Assert.False(Directory.Exists(ws.Store.PageTempDir("pl", "pg")));
                Assert.Empty(Directory.GetFiles(asFont ? ws.Store.FontsDir : ws.Store.ImagesDir));
            }
        }

        [Fact]
        public async Task Localize_UnusableInput_IsRetryable()
        {
            using var ws = new AiBeautifyWorkspace();
            var localizer = ws.Localizer();
            AiBeautifyResultPayload Font(string url) => new()
            {
                RenderHtml = "<p>x</p>",
                Fonts = new[] { new AiBeautifyManifestFont { Family = "F", Url = url } },
            };

            // Blank HTML fails before any download, and the temp directory is already absent at
            // that point.
            var results = new List<AiBeautifyLocalizeResult> { await localizer.LocalizeAsync("pl", "pg", new AiBeautifyResultPayload { RenderHtml = " " }) };
            Assert.False(Directory.Exists(ws.Store.PageTempDir("pl", "pg")));
            results.Add(await localizer.LocalizeAsync("pl", "pg", Font("fonts/relative.ttf")));
            // With no family name from the registrar, registering the downloaded font fails.
            ws.Fonts.FileFamily = null;
            results.Add(await localizer.LocalizeAsync("pl", "pg", Font(ws.Url("f.ttf"))));
            // An @import not closed by a semicolon makes the processor throw, and localize reports
            // that as retryable.
            results.Add(await localizer.LocalizeAsync("pl", "pg", new AiBeautifyResultPayload { RenderHtml = "<style>@import url(x.css) .a{}</style>" }));

            Assert.All(results, r => Assert.Equal((false, AiBeautifyLocalizeFailKind.Retryable), (r.Success, r.FailKind)));
            Assert.False(Directory.Exists(ws.Store.PageTempDir("pl", "pg")));
        }

        [Fact]
        public async Task Localize_ReusesCachedDownloads_AndRegisteredFonts()
        {
            using var ws = new AiBeautifyWorkspace();
            var registered = Path.Combine(ws.Root, "system", "Known.otf");
            Directory.CreateDirectory(Path.GetDirectoryName(registered)!);
            File.WriteAllText(registered, "otf");
            // The registrar already knows this family, matched regardless of case. Its file is
            // copied into the store instead of downloading never.ttf or registering anything.
            ws.Fonts.Existing["known"] = registered;
            var payload = new AiBeautifyResultPayload
            {
                RenderHtml = $"<img src=\"{ws.Url("a.png")}\">",
                Fonts = new[] { new AiBeautifyManifestFont { Family = "Known", Url = ws.Url("never.ttf") } },
            };

            Assert.True((await ws.Localizer().LocalizeAsync("pl", "p1", payload)).Success);
            // A new localizer on the same store serves a.png from the first run's download, so the
            // server sees one request in total.
            var second = await ws.Localizer().LocalizeAsync("pl", "p2", payload);

            Assert.True(second.Success);
            Assert.Equal(new[] { "/a.png" }, ws.Requested);
            Assert.Empty(ws.Fonts.Registered);
            var copy = Assert.Single(Directory.GetFiles(ws.Store.FontsDir));
            Assert.EndsWith("_Known.otf", copy);
            // The second page uses the single copied font file, referenced from its index.html.
            Assert.Contains("url('../../fonts/" + Path.GetFileName(copy) + "')", File.ReadAllText(second.TempIndexHtmlPath));
        }

        // ---- CSS at-rules (@import, @font-face) stripped from page styles ----

        [Theory]
        [InlineData("@import url(a;b) screen; .x{color:red}", " .x{color:red}")]
        [InlineData("/* @import 'x'; */ .a{}", "/* @import 'x'; */ .a{}")]
        [InlineData(".a{content:'@font-face {'}", ".a{content:'@font-face {'}")]
        [InlineData("@IMPORT 'x.css'; @Font-Face{font-family:a;src:url(b)} .c{}", "  .c{}")]
        [InlineData("@import-x foo; @font-face_y{}", "@import-x foo; @font-face_y{}")]
        [InlineData("@font-face { src: url('a}b'); font-family: \"x;y\"; @supports{ } } .d{}", " .d{}")]
        [InlineData("@font-face{font-family:a}", null)]
        public void CssAtRules_AreStrippedOutsideCommentsAndStrings(string css, string expected)
        {
            // Removal matches @import and @font-face by whole name in any letter case and skips
            // comments and quoted strings. The whitespace around a removed rule stays, and a
            // quoted ';' or '}' or a nested block does not end a rule early. The boot style the
            // processor adds is excluded here by its data attribute.
            var doc = new HtmlParser().ParseDocument(Process($"<html><head><style>{css}</style></head><body></body></html>"));
            var styles = doc.QuerySelectorAll("style:not([data-nv-boot-style])").Select(s => s.TextContent).ToList();
            // A null expectation means the style became empty and was dropped, as with a sheet
            // that holds only @font-face.
            Assert.Equal(expected == null ? Array.Empty<string>() : new[] { expected }, styles);
        }

        [Theory]
        [InlineData("@import url(x.css) .e{}")]
        [InlineData("@import 'x.css'")]
        [InlineData("@font-face; .a{}")]
        [InlineData("@font-face { src: url(a)")]
        [InlineData(".a{} /* open")]
        [InlineData(".a{content:'open}")]
        public void CssAtRules_Malformed_Throw(string css)
            => Assert.Throws<InvalidDataException>(() => Process($"<style>{css}</style>"));

        // ---- HTML post-processing ----

        [Fact]
        public void Process_NormalisesHead_Text_AndIsRepeatable()
        {
            // The font paths use backslashes and one family holds a quote, to test path separators
            // and CSS escaping.
            var fonts = new[] { new AiBeautifyLocalizedFont("It's", "..\\..\\fonts\\a.ttf"), new AiBeautifyLocalizedFont(" ", "x") };
            // The input is wrapped in a ```html fence, which the processor strips before parsing.
            var once = Process("```html\n<html><head><meta charset=\"gbk\"><meta NAME=\"Viewport\" content=\"x\"></head>" +
                               "<body><p style=\"white-space: nowrap; color:red\">  hi  </p><pre>  keep  </pre>" +
                               "<div data-canvas-w=\"100\" data-canvas-h=\"50\"><img src=\"a.png\" style=\"left:0;top:0;width:100%;height:50px;object-fit:cover\"></div></body></html>\n```", fonts);
            // The assertions check the twice-processed document, so a second pass must not
            // duplicate metas, font styles or the boot style.
            var doc = new HtmlParser().ParseDocument(Process(once, fonts));

            Assert.Equal("gbk", Assert.Single(doc.QuerySelectorAll("meta[charset]")).GetAttribute("charset"));
            // The mixed-case viewport meta ends up as a single viewport meta with fixed content.
            Assert.Equal("width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no",
                Assert.Single(doc.QuerySelectorAll("meta[name=viewport]")).GetAttribute("content"));
            // Text in ordinary elements is trimmed, and white-space: nowrap is removed from the
            // inline style, while pre keeps its spaces.
            Assert.Equal(("hi", " color:red"), (doc.QuerySelector("p")!.TextContent, doc.QuerySelector("p")!.GetAttribute("style")));
            Assert.Equal("  keep  ", doc.QuerySelector("pre")!.TextContent);
            // Backslashes in font paths become forward slashes, and the quote in the family name
            // is escaped with a backslash.
            Assert.Contains("src: url('../../fonts/a.ttf')", Assert.Single(doc.QuerySelectorAll("style[data-nv-font-face]")).TextContent);
            Assert.Contains("font-family: 'It\\'s'", doc.QuerySelector("style[data-nv-font-face]")!.TextContent);
            var boot = Assert.Single(doc.QuerySelectorAll("style[data-nv-boot-style]"));
            Assert.Contains("background: #1C1C1C;", boot.TextContent);
            Assert.Same(doc.Head!.LastElementChild, boot);
        }

        /// <summary>
        /// A fence holding only blank lines is rejected as empty.
        /// </summary>
        [Theory]
        [InlineData("```\n\n```")]
        [InlineData("```html\n  \n```")]
        public void Process_EmptyFence_Throws(string html) => Assert.Throws<InvalidDataException>(() => Process(html));

        /// <summary>
        /// Without a closing fence the input is not treated as fenced, and the marker survives as
        /// body text.
        /// </summary>
        [Fact]
        public void Process_UnclosedFence_IsKeptAsText()
            => Assert.Contains("```html", new HtmlParser().ParseDocument(Process("```html\n<p>x</p>")).Body!.TextContent);

        // ---- layers ----

        [Fact]
        public void LayerParser_Paths_AndUnparsableSizes()
        {
            // Blank HTML yields no layers even without a root, but HTML that has layers needs a
            // non-blank root.
            Assert.Empty(AiBeautifyHtmlLayerParser.Parse(" ", null));
            Assert.Throws<ArgumentException>(() => AiBeautifyHtmlLayerParser.Parse("<p data-eid='a'>x</p>", " "));
            // A path ending in a separator has no file name and resolves to null. A Windows path
            // keeps only its file name under the root, and an http(s) URL in any letter case
            // passes through unchanged.
            Assert.Null(AiBeautifyHtmlLayerParser.ResolveLocalPath("a/b/", "/r"));
            Assert.Equal(Path.Combine("/r", "y.png"), AiBeautifyHtmlLayerParser.ResolveLocalPath("C:\\x\\y.png", "/r"));
            Assert.Equal("HTTPS://cdn/y.png", AiBeautifyHtmlLayerParser.ResolveLocalPath("HTTPS://cdn/y.png", "/r"));

            // An img becomes an image layer with a null src when none is given. 12.5px is read as
            // 12.5, while em and % values fall back to 0.
            var layer = Assert.Single(AiBeautifyHtmlLayerParser.Parse("<img data-eid=\"i\" style=\"left:1em;width:12.5px;height:50%\">", "/r"));
            Assert.Equal(("image", null, 0d, 12.5, 0d), (layer.Type, layer.Src, layer.Left, layer.Width, layer.Height));
        }

        [Fact]
        public void LayerParser_ReadsEachPropertyByItsWholeName_AndAStyleUpToItsOwnQuote()
        {
            // padding-left and line-height must not be read as left and height. The single-quoted
            // family inside the double-quoted style attribute must not end the style early.
            var layer = Assert.Single(AiBeautifyHtmlLayerParser.Parse(
                "<p data-eid=\"t\" style=\"left:10px;padding-left:8px;height:40px;line-height:1.2;font-family:'Noto Sans';font-size:24px;color:#f00\">Hi</p>", "/r"));

            Assert.Equal((10d, 40d, "Noto Sans", (double?)24, "#f00"), (layer.Left, layer.Height, layer.Font, layer.FontSize, layer.Color));
        }

        // ---- asset store and page key guards ----

        [Fact]
        public void AssetStore_Guards()
        {
            using var ws = new AiBeautifyWorkspace();
            var store = ws.Store;
            // Writing a null result leaves an empty file.
            store.WriteResultJson("pl", "pg", null);
            // Commit fails both with no temp directory and with a freshly prepared one.
            Assert.False(store.CommitTempPageDir("pl", "pg"));
            store.PrepareTempPageDir("pl", "pg");
            Assert.False(store.CommitTempPageDir("pl", "pg"));
            Assert.Equal("", File.ReadAllText(store.ResultJsonPath("pl", "pg")));

            // A blank image hash does nothing. A hash that climbs out of the store through ..
            // segments, or 32 characters that are not hex digits, throws ArgumentException.
            store.ReleasePageImageIfOrphan(" ", 0);
            Assert.Throws<ArgumentException>(() => store.ReleasePageImageIfOrphan("../../../../etc/passwd", 0));
            Assert.Throws<ArgumentException>(() => store.PageImagePath(new string('g', 32)));
            Assert.Throws<FileNotFoundException>(() => store.WritePageImageFromFile(Path.Combine(ws.Root, "none.png")));

            // Page keys join play list, page and kind value, and a blank page id is rejected.
            Assert.Equal("p_a_1", AiBeautifyPageKey.Make("p", "a", Brireria.Core.AiBeautify.Model.AiPageFeatureKind.Resize));
            Assert.Throws<ArgumentException>(() => AiBeautifyPageKey.Make("p", " "));
        }

        // ---- cloud transport: what is not sent ----

        [Fact]
        public async Task Transport_BlankHostOrUnknownMethod_Is512_WithoutRequest_AndCancellationThrows()
        {
            using var cloud = new CloudPlatformStandin();
            // A blank host gives status 512 with a null body, and an undefined method value also
            // gives 512.
            var blank = await AiBeautifyCloudApisTransport.InvokeAsync(" ", "d", AiCommonHttpMethod.Get, "v1/x", null, CancellationToken.None);
            var unknown = await AiBeautifyCloudApisTransport.InvokeAsync(cloud.BaseUrl, "d", (AiCommonHttpMethod)99, "v1/x", "{}", CancellationToken.None);

            Assert.Equal((512, null), (blank.StatusCode, blank.Body));
            Assert.Equal(512, unknown.StatusCode);
            // A token that is already cancelled throws instead of returning a status.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                AiBeautifyCloudApisTransport.InvokeAsync(cloud.BaseUrl, "d", AiCommonHttpMethod.Get, "v1/x", null, new CancellationToken(true)));
            // None of the three calls reached the server.
            Assert.Empty(cloud.Requests);
        }
    }
}
