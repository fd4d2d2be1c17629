/*
 * Maps template API models one to one onto card view models, keeping their order. The result is a
 * finished list, so reading it again does not rerun the mapping.
 */
using System.Collections.Generic;
using System.Linq;
using Brireria.BLL.Cloud.Template;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.Adapter
{
    /// <summary>
    /// 模板接口模型 → 卡片展示模型
    /// </summary>
    public static class TemplateResizeAdapter
    {
        public static IReadOnlyList<TemplateItemViewModel> ToItemViewModels(IEnumerable<TemplateItemModel> items)
        {
            // A null sequence or a null element throws here instead of being skipped.
            return items
                .Select(x => new TemplateItemViewModel
                {
                    Id = x.Id,
                    Name = x.Name,
                    CoverUrl = x.CoverUrl,
                    Width = x.Width,
                    Height = x.Height,
                    ResolutionText = x.ResolutionText,
                    ResolutionLabel = x.ResolutionLabel,
                    CategoryNames = x.CategoryNames,
                    BgColorStart = x.BgColorStart,
                    BgColorEnd = x.BgColorEnd
                })
                .ToList();
        }
    }
}
