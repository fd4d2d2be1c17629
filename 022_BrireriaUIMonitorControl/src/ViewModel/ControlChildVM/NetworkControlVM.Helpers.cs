/*
 * Holds helper logic for the network control view model: sending the network-detection list to the
 * device, keeping the detection and add buttons in step with that list, showing modal dialogs,
 * deciding whether the current connection matches a given mode, and handling Wi-Fi list results.
 * NetworkDetectInfoList is the list being edited, while NetworkDetectInfoListBack holds a deep
 * copy of the last successfully applied list. CheckBtnEnable validates the entries and compares
 * the two lists to set IsDetectionBtnEnabled and IsNDAddEnable. SetNetDetectionInfo disables the
 * detection button, sends the cleaned list through NetWorkService, and in its callback either
 * refreshes the backup or re-enables the button and shows an error popup.
 */
using Microsoft.Practices.Composite;
using NodaTime;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Result code that selects the timeout wording instead of the generic error wording in the
        /// SetNetDetectionInfo failure popup.
        /// </summary>
        private const int HttpTimeoutCode = -1004;

        private static int _timersyscle = 5;

        /// <summary>
        /// Sends the current detection list to the device. Blank entries are dropped from the UI
        /// list first, so the list and the request hold the same entries. The button is disabled
        /// before the call and only re-enabled on failure.
        /// </summary>
        private void SetNetDetectionInfo()
        {
            IsDetectionBtnRotating = true;//按钮转圈
            IsDetectionBtnEnabled = false;
            NetworkDetection networkDetection = new NetworkDetection();
            // Removing items from NetworkDetectInfoList while enumerating it would throw, so the
            // loop below walks this snapshot and removes from the live list instead.
            var networkDetectInfoListPrevent = new ObservableCollection<NetworkDetectInfo>();
            foreach (NetworkDetectInfo item in NetworkDetectInfoList)
            {
                networkDetectInfoListPrevent.Add(item);
            }
            foreach (NetworkDetectInfo item in networkDetectInfoListPrevent)
            {
                if (string.IsNullOrWhiteSpace(item.Address))
                {
                    NetworkDetectInfoList.Remove(item);
                    // Removing a blank row can bring the list back under the add limit, so the add
                    // button is re-enabled here without a full CheckAddBtnEnable pass.
                    IsNDAddEnable = true;
                }
            }
            foreach (NetworkDetectInfo item in NetworkDetectInfoList)
            {
                // Each config is a new object, so changes made to the request below do not touch
                // the UI list items.
                networkDetection.networkConfigs.Add
                (
                    new NetworkConfig
                    {
                        address = item.Address,
                        enable = item.Enable,
                        type = item.Type
                    }
                );
            }
            
            // Entries of type 2 are sent with an empty address. Only the request copies are
            // cleared, so the UI list and the backup keep the typed address.
            foreach (var item in networkDetection.networkConfigs)
            {
                if (item.type == 2)
                {
                    item.address = "";
                }
            }
                // The callback does no awaiting. On success IsDetectionBtnEnabled stays false,
                // which fits the list now matching the refreshed backup.
                NetWorkService.Instance.SetNetDetectionInfo(networkDetection, async (result) =>
                {
                    IsDetectionBtnRotating = false;
                    if (result != null && result.IsSuccess)
                    {
                        // Deep clones are stored so that later edits to the live items cannot
                        // change the backup that CheckUsingBtnEnable compares against.
                        NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(
                        NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());
                        NLogHelper.LogDebug("设置网络检测成功");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success,
                            ResourceDictionaryManager.GetResource("ScreenCtl_Detection") + ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"));
                    }
                    else
                    {
                        IsDetectionBtnEnabled = true;
                        NLogHelper.LogDebug("设置网络检测失败");
                        // result may be null here, so `?.` makes a null result fall through to the
                        // generic return-error message.
                        if (result?.Code == HttpTimeoutCode)
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Error,
                                ResourceDictionaryManager.GetResource("ScreenCtl_Detection") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                        }
                        else
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Error,
                                ResourceDictionaryManager.GetResource("ScreenCtl_Detection") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                        }
                    }
                });
        }
        /// <summary>
        /// 用于设置网络检测列表列的按键状态
        /// </summary>
        public void CheckBtnEnable()
        {
            // Both checks read the same list, and neither depends on the other's result, so their
            // order does not matter.
            CheckUsingBtnEnable();
            CheckAddBtnEnable();
        }
        /// <summary>
        /// 列表项目状态变化后进行按键可用性检测
        /// </summary>
        private void CheckUsingBtnEnable()
        {
            // An entry blocks applying if it failed validation, has no address, or is still being
            // edited.
            bool hasErrorAddress = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);
            // The list counts as changed when its length differs or any pair at the same position
            // differs in address or enable state. Example: two items against a two-item backup
            // with only the second enable flag toggled gives Zip results [true, false], so
            // diffFromBackup is true.
            bool diffFromBackup = NetworkDetectInfoList.Count != NetworkDetectInfoListBack.Count ||
                                  NetworkDetectInfoList.Zip(NetworkDetectInfoListBack, (a, b) => a.EqualsByAddressAndEnable(b)).Any(diff => !diff);
            // The button is enabled only for a valid list that differs from the last applied one.
            // Reverting an edit back to the backup disables it again.
            IsDetectionBtnEnabled = !hasErrorAddress && diffFromBackup;
            NLogHelper.LogDebug("更新网络检测应用可用性：" + IsDetectionBtnEnabled);
        }

        /// <summary>
        /// 检测其他事件后关联添加按键可用性，无论网络检测是否可以添加
        /// </summary>
        private void CheckAddBtnEnable()
        {
            bool hasErrorAddress = NetworkDetectInfoList.Any(item => item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);
            // Only entries of Type 0 count toward the limit. With three such entries the count is
            // not below 3, so adding is disabled regardless of other types.
            bool countByType = NetworkDetectInfoList.Where(x => x.Type == 0).ToList().Count < 3;
            IsNDAddEnable = countByType && !hasErrorAddress;
            NLogHelper.LogDebug("更新网络检测添加可用性：" + IsNDAddEnable);
        }
        /// <summary>
        /// 展示相关弹窗
        /// </summary>
        /// <param name="dialogType"></param>
        /// <param name="content"></param>
        /// <param name="contentTip"></param>
        /// <param name="confirmCallback"></param>
        /// <param name="cancelCallback"></param>
        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action confirmCallback = null, Action cancelCallback = null)
        {
            // If the window's DataContext is not a DialogBoxViewModel, nothing is configured and
            // no dialog is shown.
            DialogWindow dialog = new DialogWindow(true);
            var dialogViewModel = dialog.DataContext as DialogBoxViewModel;
            if (dialogViewModel != null)
            {
                dialogViewModel.SetDialogType(dialogType);
                // Empty or null text falls back to the generic warning resources, so callers can
                // pass only the dialog type.
                if (string.IsNullOrEmpty(content))
                {
                    content = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarning");
                }

                if (string.IsNullOrEmpty(contentTip))
                {
                    contentTip = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarningmsg");
                }

                dialogViewModel.Content = content;
                dialogViewModel.ContentTip = contentTip;
                dialogViewModel.TipsVisibility = Visibility.Visible;
                dialogViewModel.CancelCallback = cancelCallback;
                dialogViewModel.ConfirmCallback = confirmCallback;
                // ShowDialog is modal and blocks this method until the dialog closes. The
                // callbacks are run by the dialog view model.
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// 同下，以连接方式给出
        /// </summary>
        private bool IsSpecificConnection(ConnectionMode connectionMode) => IsSpecificConnection((int)connectionMode);

        //慧教通根据连接方式连接成功会显示下方的界面对框 弹窗判断的
        private bool IsSpecificConnection(int connectionType)
        {
            // Stays false unless DeviceModel is a TreeDeviceItemModel and the chosen case matches,
            // and it is false for any type other than 0, 1 or 2.
            bool isSpecificConnection = false;//是否用当前连接类型二次配置弹框      
            if (DeviceModel is TreeDeviceItemModel deviceItemModel)
            {
                switch (connectionType)
                {
                    //IpAddress判断 IP
                    //连接方式（0有线），显示有线二次弹框 IpBeans中有连接方式判断
                    case 0:
                        {
                            if (deviceItemModel.DeviceModel.IpBeans != null)
                            {
                                // The lookup uses the address of the outer DeviceModel against the
                                // IpBeans of the inner device model. No matching entry gives null,
                                // and the `?.` comparison then yields false.
                                var connectInfo = deviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                                if (connectInfo?.type == DeviceConnectType.有线)
                                {
                                    NLogHelper.LogDebug("二次确认-有线-匹配成功");
                                    isSpecificConnection = true;
                                }
                            }
                            else
                            {
                                NLogHelper.LogDebug("二次确认-有线-设备回包IpBeans为空");
                                // Without IpBeans, the wired case is assumed only when the current
                                // address equals lastIP.
                                if (DeviceModel.IpAddress == lastIP)
                                {
                                    isSpecificConnection = true;
                                }
                            }
                            break;
                        }
                    //连接方式（1无线AP），显示无线二次弹框ConnectType==2 
                    case 1:
                        {
                            if (deviceItemModel.DeviceModel.IpBeans != null)
                            {
                                var connectInfo = deviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                                if (connectInfo?.type == DeviceConnectType.无线AP)
                                {
                                    NLogHelper.LogDebug("二次确认-AP-匹配成功");
                                    isSpecificConnection = true;
                                }
                            }
                            else
                            {
                                NLogHelper.LogDebug("二次确认-AP-设备回包IpBeans为空");
                                // Fallback for case 1: the address must differ from lastIP and
                                // contain one of the two prefixes. Case 2 requires the opposite
                                // prefix test, so in this fallback at most one of cases 1 and 2
                                // can be true for a given address.
                                if (DeviceModel.IpAddress != lastIP
                                    && (DeviceModel.IpAddress.IndexOf("192.168.41") != -1
                                    || DeviceModel.IpAddress.IndexOf("192.168.42") != -1))
                                {
                                    isSpecificConnection = true;
                                }
                            }
                            break;
                        }
                    //连接方式（2无线STA），显示无线二次弹框ConnectType==1
                    case 2:
                        {
                            if (deviceItemModel.DeviceModel.IpBeans != null)
                            {
                                var connectInfo = deviceItemModel.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                                if (connectInfo?.type == DeviceConnectType.无线STA)
                                {
                                    NLogHelper.LogDebug("二次确认-WIFI-匹配成功");
                                    isSpecificConnection = true;
                                }
                            }
                            else
                            {
                                NLogHelper.LogDebug("二次确认-WIFI-设备回包IpBeans为空");
                                // Fallback for case 2: the address must differ from lastIP and
                                // contain neither prefix. Example: an address equal to lastIP
                                // fails both wireless fallbacks and can match only case 0.
                                if (DeviceModel.IpAddress != lastIP
                                    && DeviceModel.IpAddress.IndexOf("192.168.41") == -1
                                    && DeviceModel.IpAddress.IndexOf("192.168.42") == -1)
                                {
                                    isSpecificConnection = true;
                                }
                            }
                            break;
                        }
                    default:
                        {
                            isSpecificConnection = false;
                            break;
                        }
                }
            }
            NLogHelper.LogDebug("当前连接类型："+ connectionType + "，是否二次确认：" + isSpecificConnection);
            return isSpecificConnection;
        }
        /// <summary>
        /// Callback for a Wi-Fi list request. On success the returned list is passed to
        /// UpdateWiFiList. On failure or a null result it only logs and the current list is left as
        /// is.
        /// </summary>
        private void OnWifiListResult(ResultData<WifiDescriptionList> result)
        {
            if (result != null && result.IsSuccess)
            {
                UpdateWiFiList(result.Data.WifiList);
                NLogHelper.LogDebug("获取WIFI列表成功:" + result.Data.WifiList.Count);
            }
            else
            {
                NLogHelper.LogDebug("获取WIFI列表失败");
            }
        }

        /// <summary>
        /// Plain holder pairing a name with an integer value and a string value. The properties
        /// just read and write their backing fields with no checks.
        /// </summary>
        public class MemberValue
        {
            private string _member;
            private int _mvalue;
            private string _sValue;
            public string Member
            {
                get => _member;
                set => _member = value;
            }
            public int Mvalue
            {
                get => _mvalue;
                set => _mvalue = value;
            }
            public string Svalue
            {
                get => _sValue;
                set => _sValue = value;
            }
        }
    }
}
