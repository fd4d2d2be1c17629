/*
 * Rotates and optionally mirrors an image with ImageSharp, then writes it in the format ImageSharp
 * picks from the destination file's extension. RotateAsync is TransformAsync with both flips
 * turned off.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 图片旋转/镜像落盘（输出格式按目标文件扩展名）
    /// </summary>
    public static class ImageEditHelper
    {
        /// <summary>
        /// 先顺时针旋转 angle 度，再按旋转后的画面做水平/垂直镜像（与 ImageTransformState 语义一致）
        /// </summary>
        public static async Task TransformAsync(string sourcePath, string destPath, int angle, bool flipH, bool flipV,
            CancellationToken ct = default)
        {
            using Image image = await Image.LoadAsync(sourcePath, ct).ConfigureAwait(false);
            image.Mutate(x =>
            {
                // Rotation comes first, so each flip mirrors the rotated picture. At 90 degrees,
                // rotating and then flipping horizontally differs from flipping first, which would
                // equal rotating and then flipping vertically.
                x.Rotate(angle);
                if (flipH)
                {
                    x.Flip(FlipMode.Horizontal);
                }
                if (flipV)
                {
                    x.Flip(FlipMode.Vertical);
                }
            });
            // The encoder is chosen from destPath's extension, so the output format can differ
            // from the source format.
            await image.SaveAsync(destPath, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// 顺时针旋转 angle 度
        /// </summary>
        public static Task RotateAsync(string sourcePath, string destPath, int angle, CancellationToken ct = default)
        {
            return TransformAsync(sourcePath, destPath, angle, false, false, ct);
        }
    }
}
