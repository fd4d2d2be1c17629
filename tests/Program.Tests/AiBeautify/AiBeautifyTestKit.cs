/*
 * Provides the doubles the beautify tests share. One is a font registrar that records every call
 * instead of installing fonts. The other is a workspace that owns a temporary asset root, an asset
 * store on it and a local HTTP server that logs each requested path. A localizer built from the
 * workspace uses that store and registrar, so tests can afterwards inspect downloaded files,
 * requests and registrations.
 */
using System.Net;
using System.Text;
using Brireria.Core.AiBeautify.Asset;
using Program.Tests.Network;

namespace Program.Tests.AiBeautify
{
    /// <summary>Font registrar double: the program's registrar (over CustomFontManager) is not in the build yet.</summary>
    internal sealed class FakeFontRegistrar : IAiBeautifyFontRegistrar
    {
        /// <summary>
        /// Families the registrar already has, matched without regard to case. A hit lets the
        /// localizer copy the file instead of downloading and registering it.
        /// </summary>
        public Dictionary<string, string> Existing { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Registered { get; } = new();
        public List<(string Family, string Path)> Listed { get; } = new();
        public List<(string Family, string FileFamily)> Aliases { get; } = new();

        /// <summary>Family name the font file declares; null makes registration fail.</summary>
        public string FileFamily { get; set; } = "Brand Sans";

        public bool TryGetExistingFont(string family, out string fontPath) => Existing.TryGetValue(family, out fontPath);

        /// <summary>
        /// Records the path and returns the configured family name, so tests can see which files
        /// were registered.
        /// </summary>
        public string RegisterFontFile(string fontPath)
        {
            Registered.Add(fontPath);
            return FileFamily;
        }

        public void RegisterFamilyAlias(string family, string fontPath, string fileFamilyName) => Aliases.Add((family, fileFamilyName));

        public void EnsureFamilyListed(string family, string fontPath) => Listed.Add((family, fontPath));
    }

    /// <summary>A temp asset root and a file server on 127.0.0.1: /status/{code}/… answers that code, any other path its name as bytes.</summary>
    internal sealed class AiBeautifyWorkspace : IDisposable
    {
        /// <summary>
        /// A new GUID per workspace keeps separate tests from sharing a root.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "aibeautify-" + Guid.NewGuid().ToString("N"));
        public List<string> Requested { get; } = new();
        public LocalHttpServer Server { get; }
        public AiBeautifyAssetStore Store { get; }
        public FakeFontRegistrar Fonts { get; } = new();

        public AiBeautifyWorkspace()
        {
            Store = new AiBeautifyAssetStore(Root);
            Server = new LocalHttpServer(async ctx =>
            {
                var path = ctx.Request.Url!.AbsolutePath;
                // The list is locked because the handler can run on other threads than the test.
                lock (Requested) Requested.Add(path);
                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // A path such as /status/404/a.png has three segments and answers 404. Anything
                // shorter, or not under status, answers 200.
                var status = parts.Length > 2 && parts[0] == "status" ? int.Parse(parts[1]) : (int)HttpStatusCode.OK;
                // The body names the path, so each downloaded file has distinct, predictable
                // content.
                await LocalHttpServer.WriteAsync(ctx.Response, status, "application/octet-stream", Encoding.UTF8.GetBytes("bytes of " + path));
            });
        }

        public string Url(string path) => Server.BaseUrl + path;

        public AiBeautifyResourceLocalizer Localizer() => new(Store, Fonts, new AiBeautifyHtmlDocumentProcessor());

        public void Dispose()
        {
            Server.Dispose();
            // An IOException while deleting the root is ignored, so disposal does not fail the
            // test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
