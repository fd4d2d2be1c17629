/*
 * Runs the home card for multi-screen splicing, showing a title and a status subtitle. When the
 * device model changes, it checks whether the device's screen config supports auto splice. If it
 * does, it requests the splice info asynchronously and maps the resolved display mode to a
 * resource key. The response is posted to the UI dispatcher and dropped if the card has since
 * moved to another device. The current key is stored so a language change can re-translate the
 * subtitle.
 */
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Component;

namespace Brireria.UI.MonitorControl.ViewModel.Home.SettingItem
{
    /// <summary>
    /// 首页多屏拼接卡片顶栏 ViewModel。
    /// - 标题显示“多屏拼接”
    /// - 仅多屏拼接设备显示
    /// - 拿到最新 autoSplice 状态后切换副标题：关闭 / 自动 / 自适应
    /// </summary>
    public class MultiScreenSpliceSettingItemViewModel : AbsSettingItemViewModel
    {
        private const string TitleResourceName = "PlayControl_MutiScreen";
        /// <summary>
        /// Shown whenever no status key is known: before a response arrives, after a failure, or
        /// for an unmapped display mode.
        /// </summary>
        private const string StatusPlaceholder = "--";

        private bool _isSupportMultiScreenSplice;

        public bool IsSupportMultiScreenSplice
        {
            get => _isSupportMultiScreenSplice;
            set => SetProperty(ref _isSupportMultiScreenSplice, value);
        }

        /// <summary>
        /// Keeps the resource key rather than the translated text, so LanguageChanged can
        /// re-resolve it in the new language.
        /// </summary>
        private string _currentStatusDescKey = string.Empty;

        public MultiScreenSpliceSettingItemViewModel()
        {
            IsSingleZoneButton = true;
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
            SetStatusDescKey(string.Empty);
            RegisterLanguageChangedHandler(LanguageChanged);
        }

        private void LanguageChanged(object? sender, Config.LanguageType e)
        {
            Title = ResourceDictionaryManager.GetResource(TitleResourceName);
            SetStatusDescKey(_currentStatusDescKey);
        }

        protected override MonitorHomeSettingDetailsViewType GetDetailsPageViewType()
        {
            return MonitorHomeSettingDetailsViewType.MultiScreenSplice;
        }

        protected override TerminalControlOperationType GetCardClickOperationType()
        {
            return TerminalControlOperationType.OpenMultiScreenSplicePage;
        }

        protected override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            base.OnUpdateDeviceModel(deviceModel);

            // The subtitle resets to the placeholder on every device change, so the previous
            // device's status is never shown.
            SetStatusDescKey(string.Empty);

            // Support requires the whole SFConfig chain to be present and AutoSplice to be true;
            // any null link counts as unsupported.
            IsSupportMultiScreenSplice = deviceModel?.SFConfig?.ConfigInfo?.ScreenConfig?.AutoSplice == true;
            if (deviceModel is null || !IsSupportMultiScreenSplice)
            {
                IsLoading = false;
                return;
            }

            IsLoading = true;

            // The serial number is captured at request time so the callback can tell whether its
            // response still matches the card's device.
            var requestSn = deviceModel.Sn;

            PlayControlService.Instance.GetAutoSpliceInfo(deviceModel, info =>
            {
                UiDispatcherProvider.Post(() =>
                {
                    // 切换设备或已离开卡片，丢弃过期响应
                    if (!string.Equals(requestSn, CurrentDeviceModel?.Sn, StringComparison.Ordinal))
                    {
                        return;
                    }

                    IsLoading = false;

                    // On a failed or null response, loading stops but the subtitle stays on the
                    // placeholder.
                    if (info is null || !(info.IsSuccess))
                    {
                        NLogHelper.LogDebug($"首页多屏拼接卡片获取状态失败 sn={requestSn} code={info?.Code}");
                        return;
                    }

                    SetStatusDescKey(GetStatusDescKey(PlayControlService.Instance.ResolveAutoSpliceDisplayMode(info.Data)));
                });
            });
        }

        private void SetStatusDescKey(string key)
        {
            _currentStatusDescKey = key;
            CurrentStatusDesc = string.IsNullOrEmpty(key)
                ? StatusPlaceholder
                : ResourceDictionaryManager.GetResource(key);
        }

        /// <summary>
        /// Maps 0 to closed, 1 to auto and 2 to adaptive. A null value or any other number gives an
        /// empty key, which SetStatusDescKey shows as the placeholder.
        /// </summary>
        private static string GetStatusDescKey(int? displayMode)
        {
            return displayMode switch
            {
                0 => "Control_SpliceStatus_Close",
                1 => "Control_Auto",
                2 => "Control_SpliceStatus_Adaptive",
                _ => string.Empty
            };
        }
    }
}
