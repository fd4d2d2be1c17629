using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 编辑器素材：把本地图片 / 字体拷入页资源
    /// </summary>
    public interface IAiBeautifyEditorMediaService
    {
        Task<AiBeautifyEditorAsset> CopyImageAsync(AiBeautifyEditorPageAssets pageAssets, string sourcePath, CancellationToken cancellationToken);

        Task<AiBeautifyEditorAsset> CopyFontAsync(AiBeautifyEditorPageAssets pageAssets, string sourceFontPath, CancellationToken cancellationToken);
    }
}
