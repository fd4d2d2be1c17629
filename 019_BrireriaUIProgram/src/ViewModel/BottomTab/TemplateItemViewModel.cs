/*
 * Data for a template card: all card fields are init-only, and one change-notifying height is used
 * when the card appears among similar templates in the preview layer.
 */
using System;
using System.Collections.Generic;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 模板卡片（列表与预览弹层的相似推荐共用）
    /// </summary>
    public sealed class TemplateItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for the only property here that raises change notifications.
        /// </summary>
        private double _previewSimilarHeight;

        public string Id { get; init; } = string.Empty;

        public string Name { get; init; } = string.Empty;

        public string CoverUrl { get; init; } = string.Empty;

        public int Width { get; init; }

        public int Height { get; init; }

        /// <summary>「宽×高」展示文案（如 1920×1080）</summary>
        public string ResolutionText { get; init; } = string.Empty;

        /// <summary>接口展示用分辨率（如 1920*1080）</summary>
        public string ResolutionLabel { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to an empty array, so it is never null unless set that way.
        /// </summary>
        public IReadOnlyList<string> CategoryNames { get; init; } = Array.Empty<string>();

        public string BgColorStart { get; init; } = string.Empty;

        public string BgColorEnd { get; init; } = string.Empty;

        /// <summary>预览弹层相似推荐里的缩略图高度</summary>
        public double PreviewSimilarHeight
        {
            get => _previewSimilarHeight;
            set => SetProperty(ref _previewSimilarHeight, value);
        }
    }
}
