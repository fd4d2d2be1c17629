/*
 * Keeps the video property panel for the normal (non-Jt) mode in step with the selected widget.
 * OnSetWidgetData first runs the base setup, then attaches handlers to the widget and to its
 * aspect-ratio object. From then on, a Duration change goes to the canvas preview and is saved
 * with a duration recalculation. Any other widget change is saved at widget level. Toggling the
 * aspect-ratio lock updates the preview and switches DisplayRatio between "ORIGINAL_SIZE" and
 * "FULL". The device model decides whether the lock option is offered.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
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


namespace Brireria.UI.Program.ViewModel.RightProperty.Video
{
/// <summary>
/// 视频属性界面ViewModel 
/// </summary>
public class CommonVideoPropertyViewModel : VideoPropertyBaseViewModel
{
    public CommonVideoPropertyViewModel()
    {
        // The two subclasses differ in this flag: this one leaves IsJt false, and
        // JtVideoPropertyViewModel sets it true.
        IsJt = false;
    }

    /// <summary>
    /// 当前选中component的属性变化处理，需要根据属性变化做处理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SelectWidgetPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The preview is looked up by the widget's UUID string. When nothing is selected, null is
        // passed as the key.
        var widgetPreview=PreviewManager.Instance.GetWidgetPreview(this.SelectWidget?.Uuid.ToString());

        switch (e.PropertyName)
        {
            case nameof(SelectWidget.Duration):
                // The preview keeps its own duration, separate from the widget data, so it must be
                // pushed here. A missing widget sends 0.
                if (widgetPreview != null)
                    widgetPreview.SetWidgetDuration(SelectWidget?.Duration??0); // 设置时长，只有这一个地方，w维护的widgetData和qt里面维护的不一样

                // The save is asked to recalculate with recalculateInactive set to true. This
                // applies only to Duration; every other property uses the plain save below.
                SaveWidgetDataWithDurationRecalculate(
                    recalculateInactive: true
                );
                break;
            default:
                // Widget 级别保存，避免一个属性修改触发所有 Widget 刷新
                SaveWidgetData();
                break;
        }
    }

    private void AspectRatioPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // nameof here yields just "IsLocked", so any property of that name on the aspect-ratio
        // object matches. The SelectWidget check keeps the code below from touching a widget that
        // is null.
        if (e.PropertyName == nameof(SelectWidget.Border.AspectRatio.IsLocked) && SelectWidget != null)
        {
            // The "as" cast gives null for any preview that is not a PictureWidgetPreview, and
            // then the lock refresh is skipped.
            var widgetPreview=PreviewManager.Instance.GetWidgetPreview(this.SelectWidget?.Uuid.ToString()) as PictureWidgetPreview;
            widgetPreview?.UpdateAspectRatioLock();

            if (SelectWidget.Border?.AspectRatio != null)
            {
                // For example, locking the ratio (true) gives "ORIGINAL_SIZE", and unlocking it
                // (false) gives "FULL".
                SelectWidget.DisplayRatio = SelectWidget.Border.AspectRatio.IsLocked
                    ? "ORIGINAL_SIZE"
                    : "FULL";
            }
            // Widget 级别保存，只更新修改的 Widget
            SaveWidgetData();
        }
    }

    protected override void OnSetWidgetData(WidgetData value)
    {
        if(value == null) return;
        // The base class sets up the volume before any handler below is attached, so loading the
        // widget does not start a save from this class.
        base.OnSetWidgetData(value);

        // Each handler is removed before it is added, so setting the same widget twice never
        // attaches it twice. Only handlers on the incoming widget are touched.
        value.PropertyChanged -= SelectWidgetPropertyChanged;
        if (value.Border?.AspectRatio != null)
            value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;

        value.PropertyChanged += SelectWidgetPropertyChanged;
        if (value.Border?.AspectRatio != null)
            value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;

        // 设置图层编号
        WidgetOrderName = string.Format(
            ResourceDictionaryManager.GetResource("Program_video",null), value.ZOrder);
    }

    /// <summary>
    /// 设置设备模型
    /// </summary>
    public override void OnSetDeviceModel(DeviceModel deviceModel)
    {
        base.OnSetDeviceModel(deviceModel);

        if (deviceModel != null)
        {
            // The option is offered only if the device reports the capability. A missing SFConfig
            // or ConfigInfo gives false.
            IsSupportAspectRatioLock = deviceModel.SFConfig?.ConfigInfo?.IsSupportAspectRatioLockCapability ?? false;
        }
        else
        {
            // With no device model, the aspect-ratio lock is always off.
            IsSupportAspectRatioLock = false;
        }
    }
}
}
