/*
 * GIF property panel for the JT display. Whenever a widget is set, it forces the aspect ratio
 * unlocked and the display ratio to FULL, then subscribes so that any widget property change saves
 * the widget data. A change to the lock flag reapplies the same normalization, refreshes the
 * preview and saves.
 */
using System.ComponentModel;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;

namespace Brireria.UI.Program.ViewModel.RightProperty.Gif
{
    /// <summary>
    /// JT 显示屏 GIF 属性面板；与通用 GIF/图片面板分文件维护。
    /// </summary>
    public class JtGifPropertyViewModel : GifPropertyBaseViewModel
    {
        /// <summary>
        /// Set while NormalizeAspectRatioForJt writes IsLocked, so the AspectRatio handler ignores
        /// the change it caused and does not recurse.
        /// </summary>
        private bool _isNormalizingAspectRatio;
        public JtGifPropertyViewModel()
        {
            IsJt = true;
        }

        private void SelectWidgetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveWidgetData();
        }

        private void AspectRatioPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsLocked changes are handled. nameof yields just the final member name, so no
            // widget is dereferenced in that comparison.
            if (e.PropertyName != nameof(SelectWidget.Border.AspectRatio.IsLocked) || SelectWidget == null)
            {
                return;
            }

            if (_isNormalizingAspectRatio)
            {
                return;
            }

            NormalizeAspectRatioForJt(SelectWidget);
            // The preview is refreshed only when the widget's preview is a PictureWidgetPreview.
            if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is PictureWidgetPreview widgetPreview)
            {
                widgetPreview.UpdateAspectRatioLock();
            }

            // 切换/读取比例锁定时只写盘，勿再 RaisePropertyChanged(SelectWidget) 整卡 Set，避免重复预览与列表刷新

            SaveWidgetData();
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null)
            {
                return;
            }

            NormalizeAspectRatioForJt(value);

            // Removing before adding keeps a single subscription when the same widget is set more
            // than once.
            value.PropertyChanged -= SelectWidgetPropertyChanged;
            value.PropertyChanged += SelectWidgetPropertyChanged;
            if (value.Border?.AspectRatio != null)
            {
                value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;
                value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;
            }

            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_gif"), value.ZOrder);
        }

        /// <summary>
        /// JT 侧：比例锁定改为数据上抑制按钮与「上/下」比例 UI，不修改 TRS。
        /// </summary>
        private void NormalizeAspectRatioForJt(WidgetData value)
        {
            if (value.Border?.AspectRatio == null)
            {
                return;
            }

            _isNormalizingAspectRatio = true;
            value.Border.AspectRatio.IsLocked = false;
            value.DisplayRatio = "FULL";
            _isNormalizingAspectRatio = false;
        }
    }
}
