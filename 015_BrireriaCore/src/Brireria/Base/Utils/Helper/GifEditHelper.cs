/*
 * Loads an image with ImageSharp, rotates every frame by the given angle in one Mutate call, and
 * re-encodes the result as GIF at the destination path. The cancellation token applies to both the
 * load and the save.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// GIF 动图旋转：逐帧旋转，保留帧时长与循环设置
    /// </summary>
    public static class GifEditHelper
    {
        /// <summary>
        /// 所有帧顺时针旋转 angle 度，以 GIF 写出
        /// </summary>
        public static async Task RotateGifAsync(string sourcePath, string destPath, int angle, CancellationToken ct = default)
        {
            using Image image = await Image.LoadAsync(sourcePath, ct).ConfigureAwait(false);
            image.Mutate(x => x.Rotate(angle));
            await image.SaveAsGifAsync(destPath, ct).ConfigureAwait(false);
        }
    }
}
