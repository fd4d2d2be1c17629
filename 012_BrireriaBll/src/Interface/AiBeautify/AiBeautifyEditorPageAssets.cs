/*
 * Its properties are init-only, so an instance is fixed once built. AiBeautifyEditorAssetService
 * fills it. PageDirectory is the base that editor media paths are made relative to.
 */
namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 编辑器打开一页所用的资源路径
    /// </summary>
    public sealed class AiBeautifyEditorPageAssets
    {
        public string PlayListUuid { get; init; }

        public string PageUuid { get; init; }

        public string PageDirectory { get; init; }

        public string ResourceRoot { get; init; }

        public string IndexHtmlPath { get; init; }

        public string IndexShowHtmlPath { get; init; }
    }
}
