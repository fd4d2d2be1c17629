/*
 * Plain data models for the cloud template list and detail views, the list query, and the list and
 * detail results. The query's defaults ask for page 1 of 20 published landscape templates. Both
 * result types derive IsSuccess from their error fields instead of storing it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// 模板列表展示模型
    /// </summary>
    public sealed class TemplateItemModel
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string CoverUrl { get; set; } = string.Empty;

        /// <summary>
        /// 接口展示用分辨率（如 1920*1080）
        /// </summary>
        public string ResolutionLabel { get; set; } = string.Empty;

        /// <summary>
        /// 尺寸
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// 列表卡片用「宽×高」展示文案（如 1920×1080）
        /// </summary>
        public string ResolutionText
        {
            // Returns an empty string unless both dimensions are positive, so a card with an
            // unknown size shows no resolution. A 1920 by 1080 template gives 1920×1080, with the
            // × sign rather than the asterisk form shown for ResolutionLabel.
            get
            {
                if (Width <= 0 || Height <= 0)
                {
                    return string.Empty;
                }

                return $"{Width}×{Height}";
            }
        }

        public IReadOnlyList<string> CategoryNames { get; set; } = Array.Empty<string>();

        /// <summary>
        /// 覆盖层渐变起止色
        /// </summary>
        public string BgColorStart { get; set; } = string.Empty;

        public string BgColorEnd { get; set; } = string.Empty;
    }

    public sealed class TemplateDetailModel
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string CoverUrl { get; set; } = string.Empty;

        public string ResolutionLabel { get; set; } = string.Empty;

        public int Width { get; set; }

        public int Height { get; set; }

        public IReadOnlyList<string> CategoryNames { get; set; } = Array.Empty<string>();

        public string BgColorStart { get; set; } = string.Empty;

        public string BgColorEnd { get; set; } = string.Empty;

        /// <summary>
        /// Keys are matched case-insensitively while the default dictionary is kept; a dictionary
        /// assigned from outside keeps its own comparer.
        /// </summary>
        public IReadOnlyDictionary<string, string> TemplateFiles { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string TemplateFileUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// 模板列表查询参数
    /// </summary>
    public sealed class TemplateListQuery
    {
        public const string StatusPublished = "published";

        /// <summary>
        /// 仅请求推荐列表
        /// </summary>
        public bool Recommended { get; set; }

        /// <summary>
        /// Page numbering starts at 1 by default.
        /// </summary>
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 20;

        public string Orientation { get; set; } = TemplateOrientationResolver.Landscape;

        public string Language { get; set; } = string.Empty;

        public string RegionCode { get; set; } = string.Empty;

        public string Status { get; set; } = StatusPublished;
    }

    /// <summary>
    /// 列表拉取结果
    /// </summary>
    public sealed class TemplateListResult
    {
        public IReadOnlyList<TemplateItemModel> Items { get; init; } = Array.Empty<TemplateItemModel>();

        public int Total { get; init; }

        /// <summary>
        /// 是否还有下一页
        /// </summary>
        public bool HasMore { get; init; }

        public string ErrorMessage { get; init; }

        public bool IsUnauthorized { get; init; }

        /// <summary>
        /// Success needs a null or empty ErrorMessage and no unauthorized flag; Items and Total are
        /// not checked, so an empty page still counts as success.
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage) && !IsUnauthorized;
    }

    public sealed class TemplateDetailResult
    {
        public TemplateDetailModel Detail { get; init; }

        public string ErrorMessage { get; init; }

        public bool IsUnauthorized { get; init; }

        /// <summary>
        /// Unlike the list result, success also requires a non-null Detail, so a result with no
        /// error message but no Detail is still a failure.
        /// </summary>
        public bool IsSuccess => Detail != null && string.IsNullOrEmpty(ErrorMessage) && !IsUnauthorized;
    }
}
