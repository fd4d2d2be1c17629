/*
 * Video property panel for the Jt mode, where the picture ratio may never be locked. Each time a
 * widget is loaded, and each time its IsLocked flag changes, NormalizeAspectRatioForJt forces
 * IsLocked to false and DisplayRatio to "FULL". A flag keeps the handler from reacting to its own
 * forced change. Every other widget property change leads only to a widget-level save.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Log;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.Core.Program.Helper;
using System.ComponentModel;
using System.Net.Http.Json;

namespace Brireria.UI.Program.ViewModel.RightProperty.Video
{
    /// <summary>
    /// 视频属性界面ViewModel 集特U盘
    /// </summary>
    public class JtVideoPropertyViewModel : VideoPropertyBaseViewModel
    {
        public JtVideoPropertyViewModel()
        {
            // This flag is what sets this panel apart from CommonVideoPropertyViewModel.
            IsJt = true;
        }

        /// <summary>
        /// 当前选中component的属性变化处理，需要根据属性变化做处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectWidgetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Unlike the common panel, a Duration change has no special path here and is saved
            // like any other property.
            SaveWidgetData();
        }


        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null) return;
            // The ratio is normalized before any handler is attached. Forcing IsLocked and
            // DisplayRatio at this point therefore cannot start a save or re-enter the lock
            // handler.
            NormalizeAspectRatioForJt(value);
            base.OnSetWidgetData(value);
            // The handler is removed and then added, so reloading the same widget never attaches
            // it twice.
            value.PropertyChanged -= SelectWidgetPropertyChanged;
            value.PropertyChanged += SelectWidgetPropertyChanged;

            if (value.Border?.AspectRatio != null)
            {
                value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;
                value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;
            }
            // 设置图层编号
            WidgetOrderName = string.Format(
                ResourceDictionaryManager.GetResource("Program_video", null), value.ZOrder);
        }

        /// <summary>
        /// This is true only while NormalizeAspectRatioForJt writes its forced values. It lets
        /// AspectRatioPropertyChanged ignore the IsLocked change it causes itself.
        /// </summary>
        private bool _isNormalizingAspectRatio;

        private void AspectRatioPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectWidget.Border.AspectRatio.IsLocked) && SelectWidget != null)
            {
                // A change raised by the normalization itself ends here, so the forced write does
                // not normalize, refresh and save a second time.
                if (_isNormalizingAspectRatio)
                    return;

                // JT 版本需要强制把 IsLocked 设为 false（禁止锁图片比例）
                NormalizeAspectRatioForJt(SelectWidget);

                var widgetPreview = PreviewManager.Instance.GetWidgetPreview(this.SelectWidget?.Uuid.ToString()) as PictureWidgetPreview;
                // Only a PictureWidgetPreview has its lock state refreshed. Any other preview type
                // is left as it is.
                widgetPreview?.UpdateAspectRatioLock();

                // Widget 级别保存，只更新修改的 Widget
                SaveWidgetData();
            }
        }

        private void NormalizeAspectRatioForJt(WidgetData? widget)
        {
            // A widget that is null, or has no Border or AspectRatio, is left untouched, including
            // its DisplayRatio.
            if (widget?.Border?.AspectRatio == null) return;

            // JT 模式不允许锁定图片比例：强制清零，并保证 DisplayRatio 为全屏铺满
            _isNormalizingAspectRatio = true;
            // The flag is set just before this write, so an IsLocked change event raised by it is
            // ignored by AspectRatioPropertyChanged.
            widget.Border.AspectRatio.IsLocked = false;
            widget.DisplayRatio = "FULL";
            _isNormalizingAspectRatio = false;
        }
    }
}
