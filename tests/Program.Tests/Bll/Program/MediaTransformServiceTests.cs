using BLL.Program;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.MediaTransform;
using Config;
using Program.Tests.DB;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Program.Tests.Bll.Program
{
    /// <summary>
    /// The editor's media transforms through MediaTransformService, with the media thumbnails and
    /// rotate caches in a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class MediaTransformServiceTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public void Dispose() => _appData.Dispose();

        [Fact]
        public async Task VideoPreviewIsRotatedFromTheVideosCoverAndBackToIt()
        {
            var video = Path.Combine(_appData.Folder, "clip.mp4");
            File.WriteAllBytes(video, new byte[] { 1, 2, 3, 4 });
            var md5 = FileManager.GetMD5WithFilePath(video);
            // The cover the import made for the video: named after its MD5, 4×2 with a red top-left pixel.
            var cover = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg", "");
            using (var image = new Image<Rgba32>(4, 2, new Rgba32(0, 255, 0)))
            {
                image[0, 0] = new Rgba32(255, 0, 0);
                image.SaveAsJpeg(cover);
            }

            var rotated = await MediaTransformService.Instance.RotateVideoPreviewAsync(video, null, cover, 0, 90);

            Assert.True(rotated.Success);
            Assert.Equal(90, rotated.RotationAngle);
            Assert.Equal(md5 + "_90.jpg", Path.GetFileName(rotated.OutputPath));
            Assert.True(CommonFolderHelper.IsUnderVideoRotateCache(rotated.OutputPath));
            using (var image = Image.Load<Rgba32>(rotated.OutputPath))
            {
                Assert.Equal((2, 4), (image.Width, image.Height));
            }

            // A full turn shows the cover again, even when the rotated preview is handed in as showPic.
            var back = await MediaTransformService.Instance.RotateVideoPreviewAsync(video, null, rotated.OutputPath, 270, 90);
            Assert.Equal((true, 0, cover), (back.Success, back.RotationAngle, back.OutputPath));
        }
    }
}
