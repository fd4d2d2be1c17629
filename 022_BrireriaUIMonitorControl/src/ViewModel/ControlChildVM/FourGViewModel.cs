/*
 * Drives the 4G tab's mobile-data switch through NetWorkService. Load copies the device's state
 * into IsMobileOpen and into the shadow field _isMobileOpenBack. Apply sends only when the two
 * differ, and it updates the shadow only on success, so the next Apply sends a failed write again.
 * Each write's outcome appears in a ResultBox posted to the UI dispatcher.
 */
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using brireria.Core.Device.Control.NetWork;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 网络页的 4G 页签：移动数据开关。读写 NetWorkService 当前设备。
    /// </summary>
    public class FourGViewModel : ViewModelBase
    {
        private bool _isMobileOpen;
        private bool _isMobileOpenBack;

        public bool IsMobileOpen
        {
            get => _isMobileOpen;
            set => SetProperty(ref _isMobileOpen, value);
        }

        /// <summary>
        /// 回读（加载 4G 页签）
        /// </summary>
        public ICommand LoadedCommand => new DelegateCommand<object>(_ => Load());

        /// <summary>
        /// 开关与回读值不同时下发
        /// </summary>
        public ICommand ApplyDeviceKeyCommand => new DelegateCommand<object>(_ => Apply());

        private void Load()
        {
            NetWorkService.Instance.GetMobileInfo(result =>
            {
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    // Setting both values together means an Apply right after loading sends
                    // nothing.
                    IsMobileOpen = _isMobileOpenBack = result.Data.enable;
                    return;
                }

                NLogHelper.LogDebug("获取4G信息失败");
            });
        }

        private void Apply()
        {
            if (IsMobileOpen == _isMobileOpenBack)
            {
                return;
            }

            // The value is captured before the call so the callback records the value actually
            // sent, even if the switch changes while the request is pending.
            var enable = IsMobileOpen;
            NetWorkService.Instance.SetMobileInfo(new MobileNetworkInfo { enable = enable }, result =>
            {
                var success = result != null && result.IsSuccess;
                if (success)
                {
                    _isMobileOpenBack = enable;
                }

                // Message key: success gives the success tip and result code -1004 gives the
                // timeout text. Any other failure, including a null result, gives the return-error
                // text.
                var key = success ? "Debug_SetSuccessTip" : result?.Code == -1004 ? "ScreenCtl_SetErrorTimeout" : "ScreenCtl_SetReturnErrorCode";
                Application.Current?.Dispatcher.InvokeAsync(() => ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), success ? ResultType.Success : ResultType.Error));
            });
        }
    }
}
