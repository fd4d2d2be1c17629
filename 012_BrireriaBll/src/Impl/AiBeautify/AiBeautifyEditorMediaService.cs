/*
 * Copies editor images and fonts into the store's shared images and fonts directories. Each file
 * is named by the lowercase hex MD5 of its content, so identical files share one copy. Both public
 * methods differ only in the target directory and delegate to CopyAsync. CopyAsync hashes the
 * file, copies it through a temporary name, then returns its path relative to the page directory.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// 编辑器素材拷入：图片进资源根 images/、字体进 fonts/（按内容 md5 命名，同一文件只存一份），
    /// 返回相对页面 index.html 的 Web 路径。
    /// </summary>
    public sealed class AiBeautifyEditorMediaService : IAiBeautifyEditorMediaService
    {
        private readonly AiBeautifyAssetStore _assets;

        public AiBeautifyEditorMediaService(AiBeautifyAssetStore assets)
        {
            // A null store fails here rather than on the first copy.
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        }

        public Task<AiBeautifyEditorAsset> CopyImageAsync(AiBeautifyEditorPageAssets pageAssets, string sourcePath, CancellationToken cancellationToken)
        {
            return CopyAsync(pageAssets, sourcePath, _assets.ImagesDir, cancellationToken);
        }

        public Task<AiBeautifyEditorAsset> CopyFontAsync(AiBeautifyEditorPageAssets pageAssets, string sourceFontPath, CancellationToken cancellationToken)
        {
            return CopyAsync(pageAssets, sourceFontPath, _assets.FontsDir, cancellationToken);
        }

        /// <summary>
        /// The file is named {md5}{ext} (extension lower-cased); an existing file of that name is
        /// reused. The copy goes to a temp name first and is then moved, so a cancelled copy never
        /// leaves a partial file under the final name.
        /// </summary>
        private static async Task<AiBeautifyEditorAsset> CopyAsync(AiBeautifyEditorPageAssets pageAssets, string sourcePath,
            string targetDir, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(pageAssets);
            // A blank path or a missing file throws FileNotFoundException with the path attached.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("【AiBeautify】编辑器素材不存在", sourcePath);
            }

            Directory.CreateDirectory(targetDir);
            string md5;
            await using (var source = File.OpenRead(sourcePath))
            {
                // The source is read once to hash and again to copy. The 16 hash bytes become 32
                // lowercase hex characters.
                md5 = Convert.ToHexString(await MD5.HashDataAsync(source, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
            }

            // For example, Logo.PNG hashing to abc… is stored as abc….png; only the extension is
            // lower-cased from the source name.
            var targetPath = Path.Combine(targetDir, md5 + Path.GetExtension(sourcePath).ToLowerInvariant());
            // An existing file with this name is taken as the same content, and nothing is copied.
            if (!File.Exists(targetPath))
            {
                // The random suffix keeps concurrent copies of the same content from writing the
                // same temp file.
                var tempPath = targetPath + ".copying-" + Guid.NewGuid().ToString("N");
                try
                {
                    await using (var source = File.OpenRead(sourcePath))
                    await using (var target = File.Create(tempPath))
                    {
                        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                    }

                    // Overwrite is true so that a copy finishing after another one with the same
                    // name replaces it instead of throwing.
                    File.Move(tempPath, targetPath, true);
                }
                finally
                {
                    // After a successful move the temp name no longer exists. After a failure or
                    // cancellation, the partial file is removed here and the exception continues.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }

            // With page directory root/pages/p1 and target root/images/x.png, the result is
            // ../../images/x.png. Backslashes are turned into forward slashes for web use.
            return new AiBeautifyEditorAsset
            {
                RelativePath = Path.GetRelativePath(pageAssets.PageDirectory, targetPath).Replace('\\', '/')
            };
        }
    }
}
