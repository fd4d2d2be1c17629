/*
 * Checks UrlFileDownloader against LocalHttpServer. A 200 answer is written to the local path,
 * creating the missing "sub" folder and sending the given header along. A 404 answer reports
 * failure with its status code. Both calls target the same file.
 */
using System.Text;
using Brireria.Base.Network.Http.Download;
using Xunit;

namespace Program.Tests.Network
{
    public class UrlFileDownloaderTests
    {
        [Fact]
        public async Task DownloadAsync_WritesBodyAndCreatesFolder_FailureLeavesOldFile()
        {
            using var server = new LocalHttpServer(async ctx =>
            {
                if (ctx.Request.Url!.AbsolutePath == "/missing")
                {
                    await LocalHttpServer.WriteAsync(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("no"));
                    return;
                }

                await LocalHttpServer.WriteAsync(ctx.Response, 200, "image/png",
                    Encoding.UTF8.GetBytes("png:" + ctx.Request.Headers["X-Key"]));
            });
            var dir = Directory.CreateTempSubdirectory().FullName;
            var local = Path.Combine(dir, "sub", "a.png");
            // The downloader is disposable, and one instance serves both calls.
            using var downloader = new UrlFileDownloader();

            var ok = await downloader.DownloadAsync(server.BaseUrl + "a.png", local,
                new Dictionary<string, string> { ["X-Key"] = "k1" });
            // The target path is the same, so the 404 must not overwrite the file from the first
            // download.
            var missing = await downloader.DownloadAsync(server.BaseUrl + "missing", local);

            Assert.True(ok.IsSuccess);
            Assert.Equal(200, ok.StatusCode);
            Assert.False(missing.IsSuccess);
            Assert.Equal(404, missing.StatusCode);
            // The content shows both that the X-Key header reached the server and that the earlier
            // file survived the failed call.
            Assert.Equal("png:k1", File.ReadAllText(local));
        }
    }
}
