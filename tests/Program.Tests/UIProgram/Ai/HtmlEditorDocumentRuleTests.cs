/*
 * Checks the rules of the document service and the selection and placement types. Each fact builds
 * a throwaway page folder with EditorPage and calls the service or parser directly, with no editor
 * host involved. Paths that leave the page folder, use another file name or point at a look-alike
 * sibling folder must be refused. Session cleanup may touch only editor temp files. A committed
 * export is stripped of editor markup, and its show copy gets both scripts once. Selection JSON is
 * accepted only as a complete image or text element, and placement kinds serialize as exact
 * camelCase names.
 */
using System.Text.Json;
using Brireria.UI.Program.AiBeautify.Editor;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    public class HtmlEditorDocumentRuleTests
    {
        [Fact]
        public async Task WorkingFiles_MustStayInsideThePageFolder_UnderTheAgreedNames()
        {
            using var page = new EditorPage();
            // PageDir/../index.html keeps the agreed file name but resolves to the folder above
            // the page, so it is outside the page folder.
            var outside = page.Context with { IndexHtmlPath = Path.Combine(page.PageDir, "..", "index.html") };
            // show.html sits inside the page folder but is not the index_show.html name the
            // context otherwise carries, so a wrong name alone is enough to refuse it.
            var renamed = page.Context with { IndexShowHtmlPath = Path.Combine(page.PageDir, "show.html") };
            // Dropping the last character gives ".../pl/pag", whose path is a string prefix of the
            // real folder. Expecting a throw here means a plain prefix comparison of the two paths
            // would not pass this test.
            var sibling = page.Context with { PageDirectory = page.PageDir[..^1] };

            await Assert.ThrowsAsync<InvalidDataException>(() => page.Documents.PrepareShowDocumentAsync(outside, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => page.Documents.PrepareShowDocumentAsync(renamed, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => page.Documents.PrepareShowDocumentAsync(sibling, CancellationToken.None));
            // The export file lies in Root, one level above pl/page, so committing it fails the
            // same folder rule as the paths above.
            await Assert.ThrowsAsync<InvalidDataException>(() => page.Documents.CommitExportAsync(page.Context, Path.Combine(page.Root, "export.html"), CancellationToken.None));
            // A whitespace-only entry is an argument error (ArgumentException), not a data error
            // like the out-of-folder paths.
            await Assert.ThrowsAsync<ArgumentException>(() => page.Documents.DeleteSessionArtifactsAsync(page.Context, new[] { " " }, CancellationToken.None));
            // An empty editor script text is refused when the service is constructed, before any
            // file is touched.
            Assert.Throws<ArgumentException>(() => new AiBeautifyEditorDocumentService("", "adapter"));
        }

        [Fact]
        public async Task SessionCleanup_DeletesOnlyEditorFiles_AndSkipsMissingOnes()
        {
            using var page = new EditorPage();
            // A temp file named like the editor's session files, created inside the page folder so
            // cleanup is allowed to remove it.
            var temp = Path.Combine(page.PageDir, "editor-s-1.html");
            File.WriteAllText(temp, "x");

            // The second entry does not exist on disk; passing it must not throw, so cleanup skips
            // missing files.
            await page.Documents.DeleteSessionArtifactsAsync(page.Context, new[] { temp, Path.Combine(page.PageDir, "editor-gone.png") }, CancellationToken.None);
            // index.html is a working file, not an editor artifact, so cleanup refuses it, and the
            // assert below confirms it stays on disk.
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                page.Documents.DeleteSessionArtifactsAsync(page.Context, new[] { page.Context.IndexHtmlPath }, CancellationToken.None));

            Assert.False(File.Exists(temp));
            Assert.True(File.Exists(page.Context.IndexHtmlPath));
        }

        [Fact]
        public async Task CommittedHtml_LosesEditorRuntime_AndTheShowCopyCarriesTheScriptsOnce()
        {
            using var page = new EditorPage();
            var exported = Path.Combine(page.PageDir, "editor-export.html");
            // The export mixes editor-only markup (boot style, selection and runtime elements, the
            // editor script) with one script tagged with another runtime value and a paragraph
            // that must survive.
            File.WriteAllText(exported, "<html><head><style data-nv-boot-style=\"ai-beautify\">x</style></head><body>"
                + "<div data-nv-editor-selection>sel</div><p data-nv-editor-runtime>rt</p><p>Kept</p>"
                + "<script id=\"ai-beautify-editor-lite\" data-nv-runtime=\"ai-beautify-editor\">old</script>"
                + "<script data-nv-runtime=\"other\">other</script></body></html>");

            await page.Documents.CommitExportAsync(page.Context, exported, CancellationToken.None);

            var saved = page.Read("index.html");
            Assert.StartsWith("<!DOCTYPE html>", saved);
            Assert.Contains("<p>Kept</p>", saved);
            // Every listed marker must be gone, and "<script" covers both scripts, including the
            // one whose data-nv-runtime is "other".
            foreach (var gone in new[] { "sel", ">rt<", "data-nv-boot-style", "<script" })
                Assert.DoesNotContain(gone, saved);
            var show = page.Read("index_show.html");
            // The export already held a script with this id, yet the show copy must contain it
            // exactly once, so the old one is replaced rather than kept alongside the new one.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(show, "id=\"ai-beautify-editor-lite\""));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(show, "id=\"ai-beautify-cef-host-adapter\""));
            // The editor script must come before the host adapter script in the show copy.
            Assert.True(show.IndexOf("ai-beautify-editor-lite", StringComparison.Ordinal) < show.IndexOf("ai-beautify-cef-host-adapter", StringComparison.Ordinal));
            // No file matching *.writing-* may be left in the page folder once the commit has
            // finished.
            Assert.Empty(Directory.GetFiles(page.PageDir, "*.writing-*"));
        }

        [Fact]
        public void EditorSelections_ParseOnlyCompleteImageOrTextElements()
        {
            // The local helper returns the TryParse result together with its out value, so each
            // case can be checked as one tuple.
            static (bool Ok, AiBeautifyEditorSelection Selection) Parse(string json)
            {
                var ok = AiBeautifyEditorSelection.TryParse(JsonDocument.Parse(json).RootElement, out var selection);
                return (ok, selection);
            }

            // "IMAGE" in capitals is accepted. With no displayName, the name comes from the last
            // segment of src, percent-decoded and without the query: "My%20Pic.png?v=2" becomes
            // "My Pic.png".
            var image = Parse("{\"selected\":true,\"elementId\":\"e1\",\"type\":\"IMAGE\",\"properties\":{\"src\":\"https://cdn/x/My%20Pic.png?v=2\"}}");
            // An explicit displayName takes precedence over the src and is trimmed: "  Logo "
            // becomes "Logo".
            var named = Parse("{\"selected\":true,\"elementId\":\"e1\",\"type\":\"image\",\"properties\":{\"src\":\"data:image/png;base64,AA\",\"displayName\":\"  Logo \"}}");
            // An empty text is allowed, and a fractional size such as 24.5 is kept. The font
            // family is the first name of the CSS list with its quotes removed: "\"Brand Sans\",
            // serif" becomes Brand Sans.
            var text = Parse("{\"selected\":true,\"elementId\":\"e2\",\"type\":\"text\",\"properties\":{\"text\":\"\",\"fontFamily\":\"\\\"Brand Sans\\\", serif\",\"fontSize\":24.5,\"textColor\":\"#fff\"}}");

            Assert.Equal((true, AiBeautifyEditorElementType.Image, "My Pic.png"), (image.Ok, image.Selection.ElementType, image.Selection.DisplayName));
            Assert.Equal("Logo", named.Selection.DisplayName);
            Assert.Equal((true, "Brand Sans", 24.5, ""), (text.Ok, text.Selection.FontFamily, text.Selection.FontSize.Value, text.Selection.Text));
            // The same first-family rule applied to an unquoted list: "Arial, sans-serif" becomes
            // Arial.
            Assert.Equal("Arial", Parse("{\"selected\":true,\"elementId\":\"e\",\"type\":\"text\",\"properties\":{\"text\":\"a\",\"fontFamily\":\"Arial, sans-serif\",\"fontSize\":1,\"textColor\":\"red\"}}").Selection.FontFamily);
            // An explicit selected:false is a successful parse, and it yields a selection whose
            // element type is None.
            Assert.Equal((true, AiBeautifyEditorElementType.None), (Parse("{\"selected\":false}").Ok, Parse("{\"selected\":false}").Selection.ElementType));
            foreach (var bad in new[]
            {
                "[]",
                "{\"selected\":\"yes\"}",
                "{\"selected\":true,\"elementId\":\" \",\"type\":\"text\",\"properties\":{}}",
                "{\"selected\":true,\"elementId\":\"e\",\"type\":\"video\",\"properties\":{\"src\":\"a\"}}",
                "{\"selected\":true,\"elementId\":\"e\",\"type\":\"text\",\"properties\":{\"text\":\"a\",\"fontFamily\":\"A\",\"fontSize\":0,\"textColor\":\"red\"}}",
            })
            {
                // The failing inputs are a root array, a string selected flag, a blank elementId,
                // the unknown type video and a zero font size. Each must fail and return the
                // shared None instance rather than a partly filled selection.
                var result = Parse(bad);
                Assert.False(result.Ok, bad);
                Assert.Same(AiBeautifyEditorSelection.None, result.Selection);
            }
        }

        [Fact]
        public void Placements_AcceptOnlyFiniteViewports_AndTheirKindsTravelAsCamelCaseNames()
        {
            // An x of -10 and a y beyond the viewport are both accepted. Only the viewport size
            // has to be finite and positive, as the two throws below show.
            var point = HtmlEditorPlacement.AtViewport(-10, 2000, 800, 600);
            // The converter is registered only for HtmlEditorPlacementKind, so these asserts
            // exercise it alone.
            var options = new JsonSerializerOptions { Converters = { new HtmlEditorPlacementKindJsonConverter() } };

            Assert.Equal((HtmlEditorPlacementKind.ViewportPoint, -10d, 800d), (point.Kind, point.ViewportX.Value, point.ViewportWidth.Value));
            Assert.Null(HtmlEditorPlacement.Center.ViewportX);
            Assert.Throws<ArgumentOutOfRangeException>(() => HtmlEditorPlacement.AtViewport(double.NaN, 0, 800, 600));
            Assert.Throws<ArgumentOutOfRangeException>(() => HtmlEditorPlacement.AtViewport(0, 0, 0, 600));
            Assert.Equal("\"viewportPoint\"", JsonSerializer.Serialize(HtmlEditorPlacementKind.ViewportPoint, options));
            Assert.Equal(HtmlEditorPlacementKind.Center, JsonSerializer.Deserialize<HtmlEditorPlacementKind>("\"center\"", options));
            // Name matching is case-sensitive: "center" reads, but "Center" throws.
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<HtmlEditorPlacementKind>("\"Center\"", options));
            // A value outside the declared kinds cannot be written and throws a JsonException.
            Assert.Throws<JsonException>(() => JsonSerializer.Serialize((HtmlEditorPlacementKind)9, options));
        }
    }
}
