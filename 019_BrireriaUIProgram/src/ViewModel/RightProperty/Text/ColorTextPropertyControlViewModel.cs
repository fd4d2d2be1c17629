/*
 * Edits the auto-size flag and font size of a colorful-text widget through its metadata. Selecting
 * a widget loads the metadata and re-raises the three bound properties. Font edits also push the
 * size to the ColorTextWidgetPreview. When auto size is on, a change in window height recomputes
 * the size through WidgetDataManager.GetAutoFontSize.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.ColorfulText;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;

namespace Brireria.UI.Program.ViewModel.RightProperty.Text
{
    /// <summary>
    /// 炫彩字组件属性面板：编辑组件元数据 ColorfulTextMediaInfo
    /// </summary>
    public class ColorTextPropertyControlViewModel : WidgetPropertyBaseViewModel
    {
        /// <summary>
        /// 选中组件的炫彩字元数据
        /// </summary>
        public ColorfulTextMediaInfo MediaInfo { get; private set; }

        /// <summary>
        /// 自动字号（随窗口高度）；改动即保存
        /// </summary>
        public bool IsAutoFontSize
        {
            // False when no metadata is loaded.
            get => MediaInfo?.IsAutoFontSize == true;
            set
            {
                if (MediaInfo == null)
                {
                    return;
                }
                // Only the flag is saved here; the font size is not recomputed until the next
                // height change.
                MediaInfo.IsAutoFontSize = value;
                SaveWidgetData();
            }
        }

        /// <summary>
        /// 字号；改动同步预览并保存
        /// </summary>
        public int FontSize
        {
            get => MediaInfo?.ContentInfo?.TextProperty?.Font?.Size ?? 0;
            set
            {
                // Reads 0 and drops edits whenever any link down to the font is missing.
                var font = MediaInfo?.ContentInfo?.TextProperty?.Font;
                if (font == null)
                {
                    return;
                }
                // The size is written to the metadata first, then pushed to the preview if there
                // is one, then saved.
                font.Size = value;
                (PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as ColorTextWidgetPreview)?.SetFontSize(value);
                SaveWidgetData();
            }
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            // A null widget leaves MediaInfo null, so the panel shows false and 0.
            MediaInfo = value?.GetMetadata<ColorfulTextMediaInfo>();
            RaisePropertyChanged(nameof(MediaInfo));
            RaisePropertyChanged(nameof(IsAutoFontSize));
            RaisePropertyChanged(nameof(FontSize));
        }

        /// <summary>
        /// 窗口高度变化：自动字号时字号随高度（高度 × 0.72，限制 8～512），同步预览并保存
        /// </summary>
        public void OnContainerLayoutHeightPropertyChanged(int height)
        {
            var font = MediaInfo?.ContentInfo?.TextProperty?.Font;
            // In manual mode, or without a font, height changes leave the size alone.
            if (MediaInfo?.IsAutoFontSize != true || font == null)
            {
                return;
            }
            font.Size = WidgetDataManager.GetAutoFontSize(height);
            (PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as ColorTextWidgetPreview)?.SetFontSize(font.Size);
            // Raised so the panel shows the computed size, since the setter was bypassed.
            RaisePropertyChanged(nameof(FontSize));
            SaveWidgetData();
        }
    }
}
