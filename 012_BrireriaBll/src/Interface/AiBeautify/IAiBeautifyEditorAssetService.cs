namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 编辑器页资源
    /// </summary>
    public interface IAiBeautifyEditorAssetService
    {
        AiBeautifyEditorPageAssets GetPageAssets(string playListUuid, string pageUuid);

        /// <summary>整页美化图文件是否存在</summary>
        bool IsPageImageFilePresent(string playListUuid, string pageUuid, string pageImageMd5);
    }
}
