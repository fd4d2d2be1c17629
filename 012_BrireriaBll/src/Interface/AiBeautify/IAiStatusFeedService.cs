using System.Threading.Tasks;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// AI 优化状态汇总推送（接口 116）
    /// </summary>
    public interface IAiStatusFeedService
    {
        /// <summary>
        /// 获取节目 AI 页面状态汇总
        /// </summary>
        /// <param name="playListUuid">节目UUID</param>
        /// <returns>状态汇总</returns>
        Task<AiProgramStatusDto> GetProgramStatusAsync(string playListUuid);

        /// <summary>
        /// 标记“打开AI页面”的未读状态
        /// </summary>
        void MarkAiPageViewed(string playListUuid, string pageUuid, Brireria.Core.AiBeautify.Model.AiPageFeatureKind kind = Brireria.Core.AiBeautify.Model.AiPageFeatureKind.Beautify);

        /// <summary>
        /// 标记“美化状态”有变化（用于压缩计数更新）
        /// </summary>
        void OnBeautifyRowChanged(string playListUuid, string pageUuid);
    }
}
