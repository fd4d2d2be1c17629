using Brireria.Base.Utils.Helper;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    /// <summary>
    /// Where an AI result added to the canvas is kept: the editor downloads an image to a cache
    /// file named by the URL, then finalizes it under AiMedia/image with the extension its bytes
    /// show, and finds it there next time. (The download itself and the progress window are the
    /// cloud stand-in and WPF and are not run here.)
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class AiMediaDownloadPathTests
    {
        [Fact]
        public void DownloadedImage_IsFinalizedByItsHeader_AndFoundAgainByItsUrl()
        {
            using var appData = new TempAppData();
            const string url = "https://127.0.0.1/ai/result?id=7";
            Assert.Equal(string.Empty, DownloadHelper.TryGetExistingAiImagePath(url));

            var cache = DownloadHelper.GetStableCacheDownloadPath(url);
            Assert.Equal(cache, DownloadHelper.GetStableCacheDownloadPath(url));
            File.WriteAllBytes(cache, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0, 0, 0, 0, 0, 0, 0 });

            var finalPath = DownloadHelper.FinalizeAiImageDownload(url, cache);

            Assert.Equal(FileManager.GetMD5WithString(url) + ".jpg", Path.GetFileName(finalPath));
            Assert.True(File.Exists(finalPath));
            Assert.Equal(finalPath, DownloadHelper.TryGetExistingAiImagePath(url));
        }

        [Theory]
        [InlineData(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0, 0, 0, 0, 0, 0, 0, 0 }, ".png")]
        [InlineData(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', 0, 0, 0, 0, 0, 0, 0, 0 }, ".gif")]
        [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P' }, ".webp")]
        [InlineData(new byte[] { 1, 2, 3 }, ".png")]
        public void ImageExtension_FollowsTheFileHeader_ShortOrUnknownFilesArePng(byte[] head, string extension)
        {
            using var appData = new TempAppData();
            var url = "https://127.0.0.1/ai/" + Guid.NewGuid();
            var cache = DownloadHelper.GetStableCacheDownloadPath(url);
            File.WriteAllBytes(cache, head);

            Assert.EndsWith(extension, DownloadHelper.FinalizeAiImageDownload(url, cache));
        }

        [Fact]
        public void OtherMedia_DownloadsUnderItsTypeWithTheUrlExtensionWithoutTheQuery()
        {
            using var appData = new TempAppData();
            const string url = "https://127.0.0.1/ai/clip.mp4?sign=abc";

            var path = DownloadHelper.GetAiMediaDownloadPath("Video", url);

            Assert.Equal("video", Path.GetFileName(Path.GetDirectoryName(path)));
            Assert.Equal(FileManager.GetMD5WithString(url) + ".mp4", Path.GetFileName(path));
        }
    }
}
