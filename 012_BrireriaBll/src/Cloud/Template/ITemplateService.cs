/*
 * Declares the cloud template operations: a paged list, the detail of one template, similar
 * templates, and applying a template to one page of a play list. Every call is asynchronous and
 * takes an optional cancellation token.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// 云端模板：列表、详情、相似推荐，以及把模板应用到播放单的某一页。
    /// </summary>
    public interface ITemplateService
    {
        Task<TemplateListResult> GetListAsync(TemplateListQuery query, CancellationToken cancellationToken = default);

        Task<TemplateDetailResult> GetTemplateDetailAsync(string templateId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike GetListAsync, paging and the optional orientation are passed as separate
        /// arguments here, not through a TemplateListQuery.
        /// </summary>
        Task<TemplateListResult> GetSimilarTemplatesAsync(string templateId, int page, int pageSize, string? orientation,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The optional progress reporter and the cancellation token both default, so callers may
        /// pass only the template, play list, page index and canvas size.
        /// </summary>
        Task<TemplateApplyResult> ApplyTemplateAsync(string templateId, PlayListData playList, int sceneIndex, int canvasWidth,
            int canvasHeight, IProgress<TemplateApplyProgress>? progress = null, CancellationToken cancellationToken = default);
    }
}
