/*
 * Stops or uninstalls an installed app on the selected device through ToolsService, then shows a
 * result toast and records a tracking event. SetDeviceSoftwareOperatingStatus marks the device
 * busy around each operation. Both flows read the device serial before the asynchronous request,
 * so the callback clears the busy flag for the device that started it even if the selection has
 * since changed. Each request is preceded by ToolsService.SetDeviceModel with the current device.
 * The file also turns a partial-update file listing into the PartialRefresh text and defines
 * DeviceRealTimeLogState, a per-device holder for real-time log settings, its TCP server and its
 * entries.
 */
using brireria.Core.Device.Control;
using Brireria.Core.Device.Control.Tools.Model;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Device.RealTimeLog;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using brireria.UI.Toolsmenu.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// 调试工具ViewModel
    /// </summary>
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 停止软件
        /// </summary>
        /// <param name="obj"></param>
        private void OnStopSoftware(object? obj)
        {
            // Read before the type check so the callback can clear the busy flag for this exact
            // serial. With no device selected it would be empty, but the branch below is then
            // skipped.
            string deviceSn = CurrentDeviceModel?.Sn ?? string.Empty;
            if (obj is InstalledAppInfo appInfo && CurrentDeviceModel != null)
            {
                // Busy is set before the request. Each path in the callback (success, failure,
                // exception) sets it back to false.
                SetDeviceSoftwareOperatingStatus(deviceSn, true);
                ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
                RunSoftwareRequest runSoftwareRequest = new()
                {
                    PackageName = appInfo.PackageName
                };


                // The success branch passes its list changes through the Dispatcher, so this
                // callback is not assumed to run on the UI thread.
                ToolsService.Instance.StopSoftware(runSoftwareRequest,
                    (result) =>
                    {
                        // Wrapping the whole callback means a throw from tracking or the toast
                        // still ends in the catch, which clears the busy flag.
                        try
                        {
                            // A null result counts as failure, the same as IsSuccess being false.
                            bool isSuccessful = result != null && result.IsSuccess;

                            // 埋点跟踪：停止软件
                            string softwareName = !string.IsNullOrWhiteSpace(appInfo.Label) ? appInfo.Label : appInfo.PackageName;
                            // The event is tracked whether or not the stop worked. The name is the
                            // Label, or the PackageName when the label is blank.
                            Base.TrackingPoint.Helper.SettingsTrackingHelper.Track(
                                Base.TrackingPoint.Models.Enums.SettingsOperationType.StopSoftware,
                                softwareName);

                            // On success the entry is edited in place: it is set to NotRunning,
                            // the view is refreshed, and only then is busy cleared, all in one
                            // Dispatcher call.
                            if (isSuccessful)
                            {
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetSuccessTip)),
                                    Brireria.UI.Common.Enum.ResultType.Success,
                                    3);

                                // 在UI线程上更新数据源
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    // 停止软件成功，将软件状态设置为未运行
                                    appInfo.Status = SoftwareStatus.NotRunning;

                                    // 刷新ListView以触发数据绑定更新
                                    _programListView?.Refresh();

                                    // 停止软件成功，设备操作成功
                                    SetDeviceSoftwareOperatingStatus(deviceSn, false);
                                });
                            }
                            else
                            {
                                // 显示停止失败提示
                                ResultBox.Instance.ShowResult(
                                    ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetFailedTip)),
                                    Brireria.UI.Common.Enum.ResultType.Error,
                                    3);

                                // 停止软件失败，设备操作失败
                                SetDeviceSoftwareOperatingStatus(deviceSn, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message is logged, not the stack. The user sees the same
                            // failure toast as for a failed result.
                            NLogHelper.LogError($"停止软件异常: {ex.Message}");

                            // 显示停止失败提示
                            ResultBox.Instance.ShowResult(
                                ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetFailedTip)),
                                Brireria.UI.Common.Enum.ResultType.Error,
                                3);

                            // 停止软件异常，设备操作失败
                            SetDeviceSoftwareOperatingStatus(deviceSn, false);
                        }
                    });
            }
        }

        /// <summary>
        /// The getter builds a new DelegateCommand on each access. CanExecute only checks for a
        /// non-null argument. The InstalledAppInfo type is checked later, in OnUninstallSoftware.
        /// </summary>
        public ICommand UninstallSoftwareCommand
        {
            get
            {
                // OnUninstallSoftware is the execute action, so a non-null argument of another
                // type passes CanExecute but does nothing.
                return new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(
                    OnUninstallSoftware,
                    (arg) =>
                    {
                        return arg != null;
                    });
            }
        }

        /// <summary>
        /// 卸载软件
        /// </summary>
        /// <param name="obj"></param>
        private void OnUninstallSoftware(object? obj)
        {
            // Nothing happens, not even the dialog, unless the argument is an InstalledAppInfo and
            // a device is selected.
            if (obj is InstalledAppInfo appInfo && CurrentDeviceModel != null)
            {
                // All work runs in the confirm action. The decline action is empty, so cancelling
                // leaves the busy flag and the list untouched.
                ShowDialogWindow(
                    Brireria.UI.Common.Enum.DialogType.ConfirmAndDecline,
                    $"确认卸载软件 \"{appInfo.Label}\"？",
                    "",
                    () =>
                    {
                        // 确认卸载
                        string deviceSn = CurrentDeviceModel?.Sn ?? string.Empty;
                        // The serial is read when the user confirms, not when they clicked. If it
                        // is empty, the method returns before busy is set, so no flag needs
                        // clearing.
                        if (string.IsNullOrEmpty(deviceSn))
                        {
                            return;
                        }

                        // From here every callback path ends with either a busy reset or a list
                        // reload.
                        SetDeviceSoftwareOperatingStatus(deviceSn, true);

                        ToolsService.Instance.SetDeviceModel(CurrentDeviceModel);
                        RunSoftwareRequest runSoftwareRequest = new()
                        {
                            PackageName = appInfo.PackageName
                        };


                        // The same RunSoftwareRequest shape used for stopping carries the package
                        // to uninstall.
                        ToolsService.Instance.UninstallSoftware(runSoftwareRequest,
                            (result) =>
                            {
                                // The first check compares the current device with the serial
                                // captured at confirm time, to catch a switch made while the
                                // uninstall was running.
                                try
                                {
                                    // 检查是否已经切换到其他设备
                                    if (CurrentDeviceModel == null || CurrentDeviceModel.Sn != deviceSn)
                                    {
                                        // 设备已切换，忽略此次卸载结果，只更新状态，不刷新 UI
                                        NLogHelper.LogDebug($"设备已切换，跳过卸载结果提示和设备 {deviceSn} 的列表刷新");
                                        // After a device switch, the flag is still cleared for the
                                        // original serial so that device is not left busy.
                                        // Tracking, toasts and the reload are skipped because they
                                        // would act on the other device's view.
                                        SetDeviceSoftwareOperatingStatus(deviceSn, false);
                                        return;
                                    }

                                    // As with stopping, a null result counts as failure.
                                    bool isSuccessful = result != null && result.IsSuccess;

                                    // 埋点跟踪：卸载软件
                                    string softwareName = !string.IsNullOrWhiteSpace(appInfo.Label) ? appInfo.Label : appInfo.PackageName;
                                    // Tracking runs only when the result belongs to the device
                                    // still shown, whatever the outcome.
                                    Base.TrackingPoint.Helper.SettingsTrackingHelper.Track(
                                        Base.TrackingPoint.Models.Enums.SettingsOperationType.UninstallSoftware,
                                        softwareName);

                                    // On success the whole installed list is fetched again with
                                    // isReload set, rather than editing one entry, since the app
                                    // should no longer be there.
                                    if (isSuccessful)
                                    {
                                        // 显示卸载成功提示
                                        ResultBox.Instance.ShowResult(
                                            ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetSuccessTip)),
                                            Brireria.UI.Common.Enum.ResultType.Success,
                                            3);

                                        // 卸载成功，重新获取软件列表
                                        LoadInstalledSoftwareList(isReload: true);
                                    }
                                    else
                                    {
                                        // 显示卸载失败提示
                                        ResultBox.Instance.ShowResult(
                                            ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetFailedTip)),
                                            Brireria.UI.Common.Enum.ResultType.Error,
                                            3);

                                        // 卸载失败，设备操作失败
                                        SetDeviceSoftwareOperatingStatus(deviceSn, false);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures from tracking, the toast or the reload land here.
                                    // The busy flag is cleared and a failure toast is shown.
                                    NLogHelper.LogError($"卸载软件异常: {ex.Message}");

                                    // 显示卸载失败提示
                                    ResultBox.Instance.ShowResult(
                                        ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Debug_SetFailedTip)),
                                        Brireria.UI.Common.Enum.ResultType.Error,
                                        3);

                                    // 卸载软件异常，设备操作失败
                                    SetDeviceSoftwareOperatingStatus(deviceSn, false);
                                }
                            });
                    },
                    () =>
                    {
                        // 取消卸载，不执行任何操作
                    });
            }
        }

        /// <summary>
        /// 4G日志持续时间选项值（分钟）
        /// </summary>
        private static readonly int[] FourGLogDurationValues = { 1, 3, 5 };

        /// <summary>
        /// Fills PartialRefresh from a read-back of partial-update files. Success requires both the
        /// outer result and its JtFileInfo Data to report IsSuccess.
        /// </summary>
        private void UpdataPorgramList(ResultData<JtFileInfo> result)
        {
            // The property pattern also treats a null result or null Data as failure, which goes
            // to the else branch.
            if (result is { IsSuccess: true, Data: { IsSuccess: true } jtFile })
            {
                // If the read succeeds but lists no files, PartialRefresh keeps its old value and
                // no toast or log is produced.
                if (jtFile.FileNames.Length > 0)
                {
                    // Names are sorted with the default string order and joined with "、". For
                    // example, b.bin and a.bin become "a.bin、b.bin".
                    var files = jtFile.FileNames.Order();
                    PartialRefresh = string.Join("、", files);

                    NLogHelper.LogDebug("获取到更新文件列表：" + (PartialRefresh));
                }
            }
            else
            {
                // A failed read shows a three-second Failed toast. Unlike the stop and uninstall
                // errors, the read failure is logged only at debug level.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(nameof(brireria.UI.Toolsmenu.Properties.Resources.Control_ReadErrorState)), Brireria.UI.Common.Enum.ResultType.Failed, 3);

                NLogHelper.LogDebug("回读失败：读取局部更新失败");
            }
        }

        /// <summary>
        /// This does nothing when _programListView has not been assigned.
        /// </summary>
        private void RefreshProgramListView()
        {
            _programListView?.Refresh();
        }
    }

    /// <summary>
    /// 设备实时日志状态
    /// </summary>
    public class DeviceRealTimeLogState
    {
        /// <summary>
        /// 设备SN
        /// </summary>
        public string SN { get; set; } = string.Empty;

        /// <summary>
        /// 本机IP地址
        /// </summary>
        public string LocalIp { get; set; } = string.Empty;

        /// <summary>
        /// 日志端口
        /// </summary>
        public int Port { get; set; } = 8000;

        /// <summary>
        /// 是否正在运行实时日志（是否已发送命令）
        /// </summary>
        public bool IsRunning { get; set; } = false;

        /// <summary>
        /// 搜索关键词
        /// </summary>
        public string SearchKeyword { get; set; } = string.Empty;

        /// <summary>
        /// 日志类型
        /// </summary>
        public int LogType { get; set; }

        /// <summary>
        /// TCP服务实例
        /// </summary>
        public TcpServer? ServerInstance { get; set; }

        /// <summary>
        /// 日志条目集合
        /// </summary>
        public ObservableCollection<Brireria.Bll.Device.RealTimeLog.RealTimeLogEntry> Logs { get; set; } = new ObservableCollection<Brireria.Bll.Device.RealTimeLog.RealTimeLogEntry>();

    }
}
