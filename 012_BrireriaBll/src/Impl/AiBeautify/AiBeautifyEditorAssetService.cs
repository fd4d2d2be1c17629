using System.IO;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// 编辑器页资源：页目录下的 index.html 与运行副本 index_show.html；图片、字体在资源根下共享。
    /// </summary>
    public sealed class AiBeautifyEditorAssetService : IAiBeautifyEditorAssetService
    {
        private const string IndexShowFileName = "index_show.html";

        private readonly AiBeautifyAssetStore _assets;

        public AiBeautifyEditorAssetService(AiBeautifyAssetStore assets)
        {
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        }

        public AiBeautifyEditorPageAssets GetPageAssets(string playListUuid, string pageUuid)
        {
            var pageDir = _assets.PageDir(playListUuid, pageUuid);
            return new AiBeautifyEditorPageAssets
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                PageDirectory = pageDir,
                ResourceRoot = _assets.Root,
                IndexHtmlPath = _assets.IndexHtmlPath(playListUuid, pageUuid),
                IndexShowHtmlPath = Path.Combine(pageDir, IndexShowFileName)
            };
        }

        /// <summary>
        /// Page images are shared by md5, so only the md5 decides; it is trimmed and lower-cased as
        /// the store names the file. A blank md5 is never present.
        /// </summary>
        public bool IsPageImageFilePresent(string playListUuid, string pageUuid, string pageImageMd5)
        {
            return !string.IsNullOrWhiteSpace(pageImageMd5)
                   && File.Exists(_assets.PageImagePath(pageImageMd5.Trim().ToLowerInvariant()));
        }
    }
}
