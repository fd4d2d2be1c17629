/*
 * Reads the device's input source mode into an InputSourceBase when the device changes or on read
 * back. Applying switches the device to the selected source's number.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.Home;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 输入源卡片的详情页：设备的视频输入源（与卡片一样经 InputSourceBase 读取），选中一个源后应用即切为当前源
    /// </summary>
    public class InputSourceControlViewModel : AbsSettingControlViewModel
    {
        public InputSourceBase InputSourceInfo { get; } = new InputSourceBase();

        public override string GetTitle() => ResourceDictionaryManager.GetResource("Control_InputSourceCurrent");

        protected override void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            // Uses the current tree node rather than the device model passed in.
            InputSourceInfo.TreeDeviceModel = CurrentTreeItemModel;
            InputSourceInfo.GetInputSourceMode();
        }

        public override Task<bool> OnReadBack()
        {
            OnUpdateDeviceModel(CurrentDeviceModel);
            // Returns true without checking the outcome of the read.
            return Task.FromResult(true);
        }

        public override Task<bool> OnApply()
        {
            var source = InputSourceInfo.SelectSourceModel;
            if (source == null)
            {
                return Task.FromResult(false);
            }

            // Turns the callback into an awaitable task. Asynchronous continuations keep the
            // awaiting code off the callback's thread, and the task completes only when the
            // callback runs.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            VideoSourceService.Instance.SwitchSource(source.SourceNum, result => done.TrySetResult(result.IsSuccess));
            return done.Task;
        }
    }
}
