using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.MediaTransform;
using Program.Tests.DB;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Program.Tests.Core.MediaTransform
{
    /// <summary>
    /// Rotating and flipping pictures and GIFs for the editor. Outputs land in the rotate cache of
    /// a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class MediaTransformManagerTests : IDisposable
    {
        private static readonly Rgba32 Red = new(255, 0, 0);
        private static readonly Rgba32 Blue = new(0, 0, 255);
        private static readonly Rgba32 Green = new(0, 255, 0);

        private readonly TempAppData _appData = new();

        public void Dispose() => _appData.Dispose();

        /// <summary>A 4×2 picture: red top-left pixel, blue bottom-left pixel, the rest green.</summary>
        private string Picture(string name)
        {
            using var image = new Image<Rgba32>(4, 2, Green);
            image[0, 0] = Red;
            image[0, 1] = Blue;
            var path = Path.Combine(_appData.Folder, name);
            image.Save(path);
            return path;
        }

        private string Gif(int frames)
        {
            using var image = new Image<Rgba32>(4, 2, Green);
            image[0, 0] = Red;
            for (int i = 1; i < frames; i++)
            {
                using var frame = new Image<Rgba32>(4, 2, Blue);
                image.Frames.AddFrame(frame.Frames.RootFrame);
            }
            var path = Path.Combine(_appData.Folder, "anim.gif");
            image.SaveAsGif(path);
            return path;
        }

        private static MediaTransformRequest Request(string path, MediaTransformOp op, int? delta = null) => new()
        {
            WidgetUuid = "w-1",
            CurrentFilePath = path,
            SourceMediaMd5 = FileManager.GetMD5WithFilePath(path),
            Op = op,
            DeltaAngle = delta
        };

        [Fact]
        public async Task PictureIsRotatedThenFlippedFromTheBackup()
        {
            var source = Picture("a.png");
            var md5 = FileManager.GetMD5WithFilePath(source);

            var rotated = await MediaTransformManager.ApplyImageAsync(Request(source, MediaTransformOp.Rotate, 90));

            Assert.True(rotated.Success);
            Assert.Equal(md5 + "_90_N.png", Path.GetFileName(rotated.OutputPath));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(rotated.OutputPath)!, md5 + "_0_N.png")));
            using (var image = Image.Load<Rgba32>(rotated.OutputPath))
            {
                // Clockwise: the bottom-left pixel comes to the top-left, the top-left to the top-right.
                Assert.Equal((2, 4), (image.Width, image.Height));
                Assert.Equal(Blue, image[0, 0]);
                Assert.Equal(Red, image[1, 0]);
            }

            // The next edit starts from the output's name, not from a new hash.
            var flipped = await MediaTransformManager.ApplyImageAsync(new MediaTransformRequest
            {
                WidgetUuid = "w-1", CurrentFilePath = rotated.OutputPath, Op = MediaTransformOp.FlipHorizontal
            });
            Assert.Equal(md5 + "_90_H.png", Path.GetFileName(flipped.OutputPath));
            using (var image = Image.Load<Rgba32>(flipped.OutputPath))
            {
                Assert.Equal(Red, image[0, 0]);
                Assert.Equal(Blue, image[1, 0]);
            }
        }

        [Fact]
        public async Task GifFramesAreRotatedAndFlipsRefused()
        {
            var source = Gif(frames: 2);
            var md5 = FileManager.GetMD5WithFilePath(source);

            var flip = await MediaTransformManager.ApplyGifAsync(Request(source, MediaTransformOp.FlipVertical));
            Assert.Equal((false, "gifNoFlip"), (flip.Success, flip.FailReason));
            // A refused flip writes no backup.
            Assert.False(File.Exists(ImageTransformStateHelper.BuildRotateOutputPath(md5, new ImageTransformState(0, false, false), ".gif")));

            var rotated = await MediaTransformManager.ApplyGifAsync(Request(source, MediaTransformOp.Rotate, -90));

            Assert.True(rotated.Success);
            Assert.Equal(md5 + "_270_N.gif", Path.GetFileName(rotated.OutputPath));
            using var image = Image.Load<Rgba32>(rotated.OutputPath);
            Assert.Equal((2, 4, 2), (image.Width, image.Height, image.Frames.Count));
            // Counter-clockwise: the top-left pixel goes to the bottom-left.
            Assert.Equal(Red, image.Frames.RootFrame[0, 3]);
        }

        [Fact]
        public async Task RequestRules()
        {
            var source = Picture("b.png");

            // Only the sign of the delta counts; zero is not an operation.
            Assert.Equal("invalidOp", (await MediaTransformManager.ApplyImageAsync(Request(source, MediaTransformOp.Rotate, 0))).FailReason);
            var big = await MediaTransformManager.ApplyImageAsync(Request(source, MediaTransformOp.Rotate, 270));
            Assert.EndsWith("_90_N.png", big.OutputPath);

            // The same state maps to the same file, which is reused as it is.
            var stamp = File.GetLastWriteTimeUtc(big.OutputPath);
            var again = await MediaTransformManager.ApplyImageAsync(Request(source, MediaTransformOp.Rotate, 1));
            Assert.Equal((big.OutputPath, stamp), (again.OutputPath, File.GetLastWriteTimeUtc(again.OutputPath)));

            // Without a given hash the file is hashed; a missing file has none.
            var missing = await MediaTransformManager.ApplyImageAsync(new MediaTransformRequest
            {
                WidgetUuid = "w", CurrentFilePath = Path.Combine(_appData.Folder, "none.png"), Op = MediaTransformOp.Rotate, DeltaAngle = 90
            });
            Assert.Equal("sourceMd5Missing", missing.FailReason);

            // A GIF with a bad rotate is refused only after its backup exists.
            var gif = Gif(frames: 1);
            Assert.Equal("invalidOp", (await MediaTransformManager.ApplyGifAsync(Request(gif, MediaTransformOp.Rotate))).FailReason);
            Assert.True(File.Exists(ImageTransformStateHelper.BuildRotateOutputPath(FileManager.GetMD5WithFilePath(gif), new ImageTransformState(0, false, false), ".gif")));
        }

        [Fact]
        public void TempFilesCommitOnlyOverAnEmptyDestination()
        {
            var dest = Path.Combine(_appData.Folder, "out", "x.png");
            var temp = MediaTransformManager.CreateTempSiblingPath(dest);
            Assert.Equal(Path.GetDirectoryName(dest), Path.GetDirectoryName(temp));
            Assert.Matches(@"^x\.[0-9a-f]{32}\.png$", Path.GetFileName(temp));

            // An empty temp is discarded, and with no destination the commit fails.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(temp, Array.Empty<byte>());
            Assert.False(MediaTransformManager.TryCommitTempToDest(temp, dest));
            Assert.False(File.Exists(temp));

            // A zero-length destination counts as absent and is replaced.
            File.WriteAllBytes(dest, Array.Empty<byte>());
            File.WriteAllText(temp, "new");
            Assert.True(MediaTransformManager.TryCommitTempToDest(temp, dest));
            Assert.Equal("new", File.ReadAllText(dest));

            // A filled destination wins and the temp is dropped.
            File.WriteAllText(temp, "newer");
            Assert.True(MediaTransformManager.TryCommitTempToDest(temp, dest));
            Assert.Equal(("new", false), (File.ReadAllText(dest), File.Exists(temp)));
        }

        [Fact]
        public async Task VideoCoverIsRotatedInPlace()
        {
            var cover = Picture("cover.png");
            var output = Path.Combine(_appData.Folder, "thumbs", "cover_180.png");

            var none = await MediaTransformManager.RotateVideoThumbnailAsync(cover, output, 0);
            Assert.Equal((true, output, false), (none.Success, none.OutputPath, File.Exists(output)));

            var rotated = await MediaTransformManager.RotateVideoThumbnailAsync(cover, output, 180);
            Assert.True(rotated.Success);
            using (var image = Image.Load<Rgba32>(output))
            {
                Assert.Equal(Red, image[3, 1]);
            }

            Assert.Equal("sourceMissing", (await MediaTransformManager.RotateVideoThumbnailAsync(cover + ".gone", output, 90)).FailReason);
        }
    }
}
