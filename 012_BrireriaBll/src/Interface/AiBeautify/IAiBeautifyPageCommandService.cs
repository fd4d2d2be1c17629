namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// AI 美化页命令：撤回、保存标记、页美化图更新、删除与复制
    /// </summary>
    public interface IAiBeautifyPageCommandService
    {
        bool RevertToOriginal(string playListUuid, string pageUuid);

        bool MarkAllSavedOrPublished(string playListUuid);

        bool UpsertPageImage(string playListUuid, string pageUuid, string sourcePngAbsolutePath);

        bool UpsertPageImageFromEdit(string playListUuid, string pageUuid, string sourcePngAbsolutePath);

        bool DeleteByPlayList(string playListUuid);

        bool CopyPageAssets(string oldPlayListUuid, string oldPageUuid, string newPlayListUuid, string newPageUuid);

        bool DeleteByPage(string playListUuid, string pageUuid);
    }
}
