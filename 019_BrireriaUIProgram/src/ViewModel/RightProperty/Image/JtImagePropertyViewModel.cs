/*
 * Picture panel with IsJt set that keeps the aspect ratio unlocked. Whenever a widget is assigned
 * or its lock is toggled, NormalizeAspectRatioForJt sets IsLocked to false and DisplayRatio to
 * FULL. Widget changes and most of this view model's own property changes are saved. A lock toggle
 * also refreshes the picture preview before saving.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.RightProperty;

namespace Brireria.UI.Program.ViewModel.RightProperty.Image
{
    /// <summary>
    /// 图片属性视图模型
    /// </summary>
    internal class JtImagePropertyViewModel : ImagePropertyBaseViewModel
    {
        /// <summary>
        /// This is true only while NormalizeAspectRatioForJt writes IsLocked, so a change
        /// notification raised by that write does not re-enter the handler.
        /// </summary>
        private bool _isNormalizingAspectRatio;

        public JtImagePropertyViewModel()
        {
            IsJt = true;
            // The view model listens to its own PropertyChanged, so that most of its property
            // changes are saved.
            this.PropertyChanged += ModelPropertyChanged;
        }

        /// <summary>
        /// 选中控件的属性发生了改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectWidgetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SaveWidgetData();
        }

        /// <summary>
        /// 选中控件的比例改变
        /// </summary>
        private void AspectRatioPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLocked" && SelectWidget != null)
            {
                // This ignores the notification caused by the normalization itself.
                if (_isNormalizingAspectRatio)
                {
                    return;
                }

                // A lock switched on by the user is undone at once: IsLocked true becomes false
                // and DisplayRatio becomes FULL before saving.
                NormalizeAspectRatioForJt(SelectWidget);

                if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is PictureWidgetPreview pic)
                {
                    pic.UpdateAspectRatioLock();
                }

                //保存
                SaveWidgetData();
            }
        }

        /// <summary>
        /// View绑定的Model的属性改变      
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Selection changes and the duration visibility and enabled flags are not saved.
                // Every other property name reaches the default case and triggers SaveWidgetData.
                case "SelectWidget":
                case "SelectWidgetContainer":
                    return;
                case "IsDurationVisible":
                case "IsDurationEnabled":
                    return;
                default:
                    SaveWidgetData();
                    break;
            }
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null)
            {
                return;
            }
            // The widget is normalized before its handlers are attached again. Removing before
            // adding keeps one subscription per handler when the same widget is selected again.
            NormalizeAspectRatioForJt(value);
            value.PropertyChanged -= SelectWidgetPropertyChanged;
            value.PropertyChanged += SelectWidgetPropertyChanged;
            if (value.Border?.AspectRatio != null)
            {
                value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;
                value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;
            }
            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_Picture"), value.ZOrder);
        }

        private void NormalizeAspectRatioForJt(WidgetData value)
        {
            if (value.Border?.AspectRatio == null)
            {
                return;
            }

            // The flag covers the two writes. If IsLocked raises PropertyChanged,
            // AspectRatioPropertyChanged returns early instead of normalizing and saving a second
            // time.
            _isNormalizingAspectRatio = true;
            value.Border.AspectRatio.IsLocked = false;
            value.DisplayRatio = "FULL";
            _isNormalizingAspectRatio = false;
        }
    }
}
