/*
 * Drives the GIF widget's property panel with IsJt set to false. When a widget is assigned,
 * OnSetWidgetData hooks the widget's PropertyChanged and its aspect-ratio PropertyChanged, so each
 * edit is saved, and duration or lock changes are first pushed to the live preview. The
 * ApplyAllPicture command copies the selected widget's Duration and RepeatCount onto the Picture
 * and PPT widgets in the same container, then saves once. OnSetDeviceModel reads the device's
 * capabilities to decide whether aspect-ratio locking is offered.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.View;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.ViewModel.RightProperty.Gif
{
    /// <summary>
    /// 普通播控的gif
    /// </summary>
    public class CommonGifPropertyViewModel : GifPropertyBaseViewModel
    {
        public CommonGifPropertyViewModel()
        {
            IsJt = false;
            // The command can always execute, because OnApplyAllPicture does its own checks for a
            // missing selection or container.
            ApplyAllPicture = new DelegateCommand<object>(OnApplyAllPicture, arg => { return true; });
        }

        /// <summary>
        /// 选中控件对象的属性发生了改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectWidgetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Duration":
                    // The preview gets the new duration so its playback length matches the model.
                    // If no preview is found, the null-conditional skips the call, and a null
                    // widget falls back to a duration of 0.
                    PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString())?.SetWidgetDuration(SelectWidget?.Duration ?? 0);
                    break;
                case "RepeatCount":
                    break;
            }
            //保存数据
            SaveWidgetData();
        }

        /// <summary>
        /// 选中控件的比例改变
        /// </summary>
        private void AspectRatioPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLocked" && SelectWidget != null)
            {
                // Only a picture preview redraws the lock state; other preview types are left as
                // they are.
                if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is PictureWidgetPreview pic)
                {
                    pic.UpdateAspectRatioLock();
                }
                //保存
                if (SelectWidget.Border?.AspectRatio != null)
                {
                    // The lock state sets the saved display mode: locked gives ORIGINAL_SIZE and
                    // unlocked gives FULL.
                    SelectWidget.DisplayRatio = SelectWidget.Border.AspectRatio.IsLocked ? "ORIGINAL_SIZE" : "FULL";
                }
                SaveWidgetData();
            }
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null)
            {
                return;
            }
            // Removing before adding leaves exactly one subscription when the same widget is
            // selected again, so one edit does not save twice.
            value.PropertyChanged -= SelectWidgetPropertyChanged;
            value.PropertyChanged += SelectWidgetPropertyChanged;
            if (value.Border?.AspectRatio != null)
            {
                value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;
                value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;
            }
            // The header text takes the widget's ZOrder as its format argument; for example, a
            // ZOrder of 3 fills the placeholder with 3.
            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_gif"), value.ZOrder);
        }

        public ICommand ApplyAllPicture { get; set; }

        public void OnApplyAllPicture(object obj)
        {
            // There is nothing to copy without a selected widget or without a container that holds
            // widgets.
            if (SelectWidgetContainer?.Contents?.Widgets == null || SelectWidget == null)
            {
                return;
            }

            foreach (var item in SelectWidgetContainer.Contents.Widgets)
            {
                // Null entries and every type other than Picture or PPT are skipped; the Type
                // string is parsed by name into MediaTypeEnum.
                if (item == null || !IsPictureLikeMedia((MediaTypeEnum)System.Enum.Parse(typeof(MediaTypeEnum), item.Type)))
                {
                    continue;
                }

                ApplyToPictureLike(item);
            }

            // One save after the loop, with durations recalculated and resource sizes refreshed,
            // covers every widget changed above.
            SaveWidgetDataWithDurationRecalculate(isRefreshResourceSize: true);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ModeSuccessTip"), ResultType.Success, 3);
        }

        /// <summary>
        /// 批量复制仅作用于图片，不影响视频/Web 等媒体类型
        /// </summary>
        private static bool IsPictureLikeMedia(MediaTypeEnum mediaTypeEnum)
        {
            return mediaTypeEnum == MediaTypeEnum.Picture || mediaTypeEnum == MediaTypeEnum.PPT;
        }

        private void ApplyToPictureLike(WidgetData item)
        {
            if (SelectWidget == null)
            {
                return;
            }
            // The preview's duration is set before the model values, and both Duration and
            // RepeatCount come from the selected widget.
            PreviewManager.Instance.GetWidgetPreview(item.Uuid.ToString())?.SetWidgetDuration(SelectWidget.Duration);
            item.RepeatCount = SelectWidget.RepeatCount;
            item.Duration = SelectWidget.Duration;
        }

        public override void OnSetDeviceModel(DeviceModel deviceModel)
        {
            base.OnSetDeviceModel(deviceModel);
            if (deviceModel != null)
            {
                // A missing link anywhere in the capability chain counts as unsupported, and so
                // does a null device.
                IsSupportAspectRatioLock = deviceModel.SFConfig?.ConfigInfo?.IsSupportAspectRatioLockCapability ?? false;
            }
            else
            {
                IsSupportAspectRatioLock = false;
            }
        }
    }
}
