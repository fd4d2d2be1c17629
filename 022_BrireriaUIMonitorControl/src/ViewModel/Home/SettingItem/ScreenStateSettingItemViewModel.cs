/*
 * Shows a device's screen on/off state on a setting card and toggles it when the card is clicked.
 * OnUpdateDeviceModel reads the state through GetBlackScreenValue. That method turns the service
 * callback into an awaitable result with a 30-second limit and stores the state through
 * ApplyPowerState. A click sends the opposite of the last stored state, and
 * HandleSetScreenStateResultAsync then reads the device again. Every callback compares aok with
 * the device it was started for and skips UI updates when they differ.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Log;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Model.Device;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.UI.MonitorControl.Helper;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    /// <summary>
    /// 屏幕关闭
    /// OPEN    正常显示
    /// CLOSE   黑屏
    /// </summary>
    public class ScreenStateSettingItemViewModel : AbsSettingItemViewModel
    {
        /// <summary>
        /// Resource key behind CurrentStatusDesc. RefreshText uses it to look the text up again
        /// after a language change. It is null while the text is the literal "--".
        /// </summary>
        string currentStatusDescResourceStr;
        /// <summary>
        /// Last state read from the device, which SetBlackScreenValue toggles from. Null means
        /// unknown, so the next click sends OPEN.
        /// </summary>
        private ScreenStatusData _screenStatusData;

        /// <summary>
        /// Clears the previous device's state before the base handler runs, so a new selection
        /// starts from "--" and an unknown state. For a model that is not a TreeDeviceItemModel,
        /// aok becomes null, so any pending read or set callback finds aok different from its
        /// device and leaves the UI alone.
        /// </summary>
        public override void OnTreeItemModelChanged(TreeItemModel model)
        {
            _screenStatusData = null;
            currentStatusDescResourceStr = null;
            CurrentStatusDesc = "--";
            if (!(model is TreeDeviceItemModel))
            {
                aok = null;
            }
            base.OnTreeItemModelChanged(model);
        }

        /// <summary>
        /// Any value other than "OPEN" is shown as a black screen; for example, "CLOSE" selects the
        /// "BlackScreen" key. The key is stored so a later language change looks up the same text.
        /// </summary>
        private void ApplyPowerState(string state)
        {
            _screenStatusData = new ScreenStatusData() { Status = state };
            currentStatusDescResourceStr = state == "OPEN" ? "Control_NormalDisplay" : "BlackScreen";
            CurrentStatusDesc = ResourceDictionaryManager.GetResource(currentStatusDescResourceStr);
            IsError = false;
        }

        public ScreenStateSettingItemViewModel()
        {
            IsSingleZoneButton = false;
            CurrentStatusDesc = "--";
            currentStatusDescResourceStr = null;
            Title = ResourceDictionaryManager.GetResource("Control_ScreenState");
            RegisterLanguageChangedHandler(RefreshText);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.ScreenState;
        }

        /// <summary>
        /// Nothing awaits this async void method, so its exceptions are caught here. A null model
        /// returns before IsLoading is set, so the spinner is never turned on for it.
        /// </summary>
        protected override async void OnUpdateDeviceModel(DeviceModel deviceModel)
        {
            if (deviceModel == null)
            {
                NLogHelper.LogInfo(LogModuleType.Monitor, "GetBlackScreenValue deviceModel is null");
                return;
            }
            IsLoading = true;
            NLogHelper.LogInfo(LogModuleType.Monitor, $"GetBlackScreenValue {deviceModel.Sn}");
            try
            {
                bool refreshed = await GetBlackScreenValue(deviceModel);
                // 仅当当前 Tab 仍绑定该设备时更新 UI，否则为过时结果
                if (aok == deviceModel)
                {
                    IsError = !refreshed;
                    IsLoading = false;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Monitor, $"{deviceModel.Sn} screen state readback failed", ex);
                if (aok == deviceModel)
                {
                    IsError = true;
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Wraps the callback-based GetScreenState in a Task&lt;bool&gt;. The result is true only
        /// when the callback ran while aok still equals the device and the reply carried data.
        /// TrySet* is used so a callback that arrives after the result is set does not throw.
        /// </summary>
        private async Task<bool> GetBlackScreenValue(DeviceModel device)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            ScreenStatusService.Instance.GetScreenState(device, (result) =>
            {
                try
                {
                    // The selection changed while waiting, so nothing is written to the view
                    // model.
                    if (aok != device)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }
                    if (result != null && result.IsSuccess)
                    {
                        var data = result.Data;
                        if (data != null)
                        {
                            ApplyPowerState(data.Status);
                            tcs.TrySetResult(true);
                            return;
                        }
                    }
                    // On a failed or empty reply, the text goes back to "--" and the key is
                    // cleared so RefreshText cannot restore an older state. _screenStatusData
                    // keeps its last value.
                    CurrentStatusDesc = "--";
                    currentStatusDescResourceStr = null;
                    tcs.TrySetResult(false);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
            // If no callback arrives within 30 seconds, the method returns false. A callback that
            // arrives later can still call ApplyPowerState, but the returned value is already
            // fixed.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(30));
            if (await Task.WhenAny(tcs.Task, timeoutTask) == timeoutTask)
            {
                return false;
            }
            return await tcs.Task;
        }

        /// <summary>
        /// IsLoading is switched off either in SetBlackScreenValue when aok is null, or in the
        /// finally block of HandleSetScreenStateResultAsync.
        /// </summary>
        protected override void OnCardClickAction(object obj)
        {
            MonitorControlTrackingUtil.TrackDeviceEntryClick(TerminalControlOperationType.ScreenState, aok);

            IsLoading = true;
            SetBlackScreenValue();
        }

        private void SetBlackScreenValue()
        {
            // Captured once so the callback and the result handler work with the device that was
            // clicked, even if aok changes meanwhile.
            var device = aok;
            if (device == null)
            {
                IsLoading = false;
                return;
            }

            var statusData = new ScreenStatusData();
            // Toggle: a stored "OPEN" sends "CLOSE", while a stored "CLOSE", null or any other
            // value sends "OPEN". ToUpper produces the same upper-case form that ApplyPowerState
            // compares against.
            if (_screenStatusData != null && _screenStatusData.Status == StatusModel.OPEN.ToString().ToUpper())
            {
                statusData.Status = StatusModel.CLOSE.ToString().ToUpper();
            }
            else
            {
                statusData.Status = StatusModel.OPEN.ToString().ToUpper();
            }

            ScreenStatusService.Instance.SetScreenState(device, statusData, (result) =>
            {
                // The returned task is discarded; HandleSetScreenStateResultAsync catches its own
                // exceptions.
                _ = HandleSetScreenStateResultAsync(device, statusData, result);
            });
        }

        /// <summary>
        /// Tracking is recorded for every result before the aok check, so a set on a device that
        /// has since been deselected is still reported. On success the state is read back from the
        /// device instead of being taken from statusData.
        /// </summary>
        private async Task HandleSetScreenStateResultAsync(DeviceModel device, ScreenStatusData statusData, brireria.Core.Device.Model.Protocol.ResultData<ScreenStatusData> result)
        {
            try
            {
                bool isSuccess = result != null && result.IsSuccess;
                MonitorControlTrackingUtil.TrackScreenStatus(
                    ControlPageName.ScreenState,
                    device,
                    statusData,
                    isSuccess,
                    result?.OriginalMessage ?? string.Empty
                );

                if (aok != device) return;

                if (!isSuccess)
                {
                    // The stored state is not changed on failure, so the next click tries the same
                    // direction again.
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ScreenStateSetFailed"), ResultType.Fail, 3);
                    return;
                }

                bool refreshed = await GetBlackScreenValue(device);
                if (aok == device)
                {
                    IsError = !refreshed;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Monitor, $"{device.Sn} screen state set callback/readback failed", ex);
                if (aok == device)
                {
                    IsError = true;
                }
            }
            finally
            {
                // Only the card of the current device is reset. If aok changed, the new device's
                // own load controls IsLoading.
                if (aok == device)
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Looks the stored key up again instead of translating the current text. When the key is
        /// null, the "--" placeholder stays.
        /// </summary>
        void RefreshText(object sender, Config.LanguageType e)
        {
            if (currentStatusDescResourceStr != null)
            {
                CurrentStatusDesc = ResourceDictionaryManager.GetResource(currentStatusDescResourceStr);
            }
            Title = ResourceDictionaryManager.GetResource("Control_ScreenState");
        }
        public override void OnUnLoad()
        {
            base.OnUnLoad();
        }
    }
}
