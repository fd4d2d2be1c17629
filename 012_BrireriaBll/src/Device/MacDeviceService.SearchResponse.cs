/*
 * Handles a device search response received over ARP for one serial number. An unknown serial is
 * published as a new IPNotSet device and immediately sent an info request. For a known device, its
 * IP is refreshed, and the per-serial request state in _deviceInfoRequestStates decides whether
 * another info request goes out. Status changes that lead to a send are made under a lock on that
 * state object and rechecked just before sending. This keeps a network-setting flow already under
 * way from being overwritten.
 */
using System;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using PacketDotNet;
using SharpPcap;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// MAC设备服务 - 核心业务逻辑
    /// </summary>
    public partial class MacDeviceService
    {
        /// <summary>
        /// 处理设备搜索响应指令中的设备
        /// </summary>
        private async Task ProcessDeviceSearchResponseCore(string senderMac, string senderIP, DeviceSearchResponseData rspSearch, ILiveDevice liveDevice, ArpPacket arpPacket)
        {
            // The ARP time is touched first, so every response refreshes it, including responses
            // that go on to the new-device path.
            DeviceManager.Instance.TouchDeviceArpTime(rspSearch.SN, "ArpSearchResponse");
            // The state may be absent here; the branches below create it with GetOrAdd only when
            // they need to write it.
            _deviceInfoRequestStates.TryGetValue(rspSearch.SN, out DeviceInfoRequestState requestState);
            // A serial not yet in the tree is handled as a new device, and the method returns
            // after sending the request.
            if (!_treeDeviceDic.TryGetValue(rspSearch.SN, out TreeDeviceItemModel treeItem))
            {
                DeviceModel deviceModel = new DeviceModel();
                deviceModel.Sn = rspSearch.SN;
                deviceModel.AliasName = rspSearch.DeviceName;
                deviceModel.ModelId = rspSearch.ModelId;
                // A new device always starts as IPNotSet with IsIpValid true, whatever IP the
                // response carries.
                deviceModel.Status = DeviceStatus.IPNotSet;
                deviceModel.IsIpValid = true;
                // The address is only assigned when the resolved text is non-blank; otherwise
                // IpAddress keeps the model's default.
                string text = ResolveDeviceSearchReportedIp(rspSearch, senderIP);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    deviceModel.IpAddress = text;
                }
                _deviceModelChangeCallback?.Invoke(deviceModel);
                if (requestState == null)
                {
                    // GetOrAdd returns the existing entry if one was added after the TryGetValue
                    // above, so the serial keeps a single state object.
                    requestState = _deviceInfoRequestStates.GetOrAdd(rspSearch.SN, (string _) => new DeviceInfoRequestState());
                }
                // The status is marked WaitingResponse with a send time before the packet goes
                // out, so the state already reflects a pending request.
                requestState.Status = DeviceInfoRequestStatus.WaitingResponse;
                requestState.SendTime = DateTime.Now;
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 不存在，添加设备并发送设备信息请求");
                // No serial is passed on this path, and the early return skips the conflict
                // refinement, the IPNotSet marking and the invalid-IP check below.
                SendGetDeviceInfoArpRequest(liveDevice, arpPacket.SenderProtocolAddress, arpPacket.SenderHardwareAddress, null);
                return;
            }

            // The IP is refreshed before the status is read, so the checks below see the refreshed
            // model.
            TryRefreshExistingDeviceIpFromSearch(treeItem, rspSearch.SN, senderMac, senderIP, rspSearch);
            DeviceStatus status = treeItem.DeviceModel.Status;
            // This branch only logs; the decision to send is made from the request status that
            // follows.
            if (status == DeviceStatus.IPNotSet || status == DeviceStatus.IpConflict)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 当前状态为" + treeItem.DeviceModel.Status + "，继续设备信息请求流程, listSameIpConflict=" + DeviceManager.Instance.HasIpConflictForDevice(rspSearch.SN));
            }
            bool shouldSend = false;
            // A missing state is treated as NotSent with zero timeouts, so a known device with no
            // state always gets a request.
            DeviceInfoRequestStatus requestStatus = requestState?.Status ?? DeviceInfoRequestStatus.NotSent;
            int timeoutCount = requestState?.TimeoutCount ?? 0;
            if (requestStatus == DeviceInfoRequestStatus.NotSent)
            {
                shouldSend = true;
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 已存在但未发包过，准备发送设备信息请求");
            }
            else if (requestStatus == DeviceInfoRequestStatus.Failed)
            {
                // Failed requests are retried while fewer than 5 timeouts have been counted: a
                // count of 4 sends again, and a count of 5 stops retrying.
                if (timeoutCount < 5)
                {
                    shouldSend = true;
                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 之前的请求已失败（{timeoutCount}/{5}），允许再次发送设备信息请求");
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 已超时{timeoutCount}次，不再尝试重试");
                }
            }
            else if (requestStatus == DeviceInfoRequestStatus.WaitingResponse)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 正在等待设备信息回复，跳过发送");
            }
            else if (requestStatus == DeviceInfoRequestStatus.QueuedForProcessing)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 设备信息回包已入队处理中，跳过重发");
            }
            else if (requestStatus == DeviceInfoRequestStatus.SettingNetworkInfo)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 正在设置网络信息，跳过发送设备信息请求");
            }
            else if (requestStatus == DeviceInfoRequestStatus.QueuedForNetworkProcessing)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 第三包回包已入队处理中，跳过发送设备信息请求");
            }
            else if (requestStatus == DeviceInfoRequestStatus.Success)
            {
                if (ShouldIgnoreZeroIpDuringIpSwitching(rspSearch.SN, senderIP))
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 第三包已成功且IP切换中，忽略0.0.0.0触发的ARP重发与连通性守护 senderIP=" + senderIP);
                }
                else if (ShouldRetryAutoIpAllocationForIpNotSet(rspSearch.SN))
                {
                    if (requestState == null)
                    {
                        requestState = _deviceInfoRequestStates.GetOrAdd(rspSearch.SN, (string _) => new DeviceInfoRequestState());
                    }
                    // The lock and the in-flight recheck keep a network-setting status written by
                    // another flow from being reset.
                    lock (requestState)
                    {
                        if (!IsNetworkSettingInFlight(requestState.Status))
                        {
                            DeviceInfoRequestStatus previousStatus = requestState.Status;
                            // Resetting to NotSent lets the common send block below, which
                            // rechecks the status, accept this request.
                            requestState.Status = DeviceInfoRequestStatus.NotSent;
                            shouldSend = true;
                            NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} IPNotSet且IsNetworkModified=false，重发设备信息请求以触发自动分配，status {previousStatus}->{requestState.Status}");
                        }
                    }
                }
                else
                {
                    // The target IP comes from the serial-to-MAC and MAC-to-IP mappings, falling
                    // back to the sender IP when either lookup yields nothing or a blank value.
                    string targetIp = null;
                    if (_snToMacMapping.TryGetValue(rspSearch.SN, out string mac))
                    {
                        _macToIpMapping.TryGetValue(mac, out targetIp);
                    }
                    if (string.IsNullOrWhiteSpace(targetIp))
                    {
                        targetIp = senderIP;
                    }
                    DeviceStatus currentStatus = treeItem.DeviceModel.Status;
                    // An unusable IP on a device that is in conflict or not set is not a
                    // reachability problem, so no resend is made.
                    if (!IsUsableDeviceIp(targetIp) && (currentStatus == DeviceStatus.IpConflict || currentStatus == DeviceStatus.IPNotSet))
                    {
                        NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 未分配IP({targetIp})且当前状态为{currentStatus}，跳过Success分支连通性重发");
                    }
                    else
                    {
                        // The device is unreachable when the adapter has no MAC or the IP is
                        // outside the current range. A ping, with 2000 as the timeout argument, is
                        // tried only when both checks pass, and a blank target counts as
                        // reachable.
                        bool unreachable = liveDevice.MacAddress == null || !IsInCurrentNetworkRange(targetIp, liveDevice.MacAddress);
                        if (!unreachable)
                        {
                            unreachable = !string.IsNullOrWhiteSpace(targetIp) && !(await PingIPAddress(targetIp, 2000));
                        }
                        if (unreachable)
                        {
                            // The status is read again under the lock because the ping await
                            // leaves a gap in which other handlers may change it.
                            lock (requestState)
                            {
                                DeviceInfoRequestStatus previousStatus = requestState.Status;
                                if (IsNetworkSettingInFlight(requestState.Status))
                                {
                                    shouldSend = false;
                                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 网络设置流程已开始，忽略历史成功分支的重发判定，status={previousStatus}");
                                }
                                else
                                {
                                    requestState.Status = DeviceInfoRequestStatus.NotSent;
                                    shouldSend = true;
                                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 历史成功但IP {targetIp} 不可达，刷新状态并重新发送设备信息请求，status {previousStatus}->{requestState.Status}");
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.DeviceNetwork, "设备 " + rspSearch.SN + " 设备信息请求已成功且IP可达，跳过发送");
                        }
                    }
                }
            }

            // The conflict is refined only when the model says IpConflict and the manager still
            // reports a conflict for this serial.
            if (treeItem.DeviceModel.Status == DeviceStatus.IpConflict && DeviceManager.Instance.HasIpConflictForDevice(rspSearch.SN))
            {
                ApplyConflictTargetStatusIfNeeded(rspSearch.SN, "ArpSearchResponseEarlyRefine");
            }
            // This runs whether or not a request is sent.
            DeviceManager.Instance.TryMarkDeviceIpNotSet(rspSearch.SN, rspSearch.ModelId, rspSearch.DeviceName);
            if (shouldSend)
            {
                if (requestState == null)
                {
                    requestState = _deviceInfoRequestStates.GetOrAdd(rspSearch.SN, (string _) => new DeviceInfoRequestState());
                }
                bool canSend;
                bool settingInFlight = false;
                string skipMessage = null;
                // This final check under the lock guards the WaitingResponse write against status
                // changes made since the decision above, including those made during the ping.
                lock (requestState)
                {
                    DeviceInfoRequestStatus previousStatus = requestState.Status;
                    if (IsNetworkSettingInFlight(requestState.Status))
                    {
                        canSend = false;
                        settingInFlight = true;
                        skipMessage = $"设备 {rspSearch.SN} 准备写入WaitingResponse前检测到网络设置进行中，保持状态不变 status={previousStatus}";
                    }
                    else if (!CanSendDeviceInfoRequestAfterStateRecheck(requestState.Status))
                    {
                        canSend = false;
                        skipMessage = $"设备 {rspSearch.SN} 写入WaitingResponse前检测到状态已变化，取消重复发送 status={previousStatus}";
                    }
                    else
                    {
                        requestState.Status = DeviceInfoRequestStatus.WaitingResponse;
                        requestState.SendTime = DateTime.Now;
                        canSend = true;
                        NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 状态切换 status {previousStatus}->{requestState.Status}, sendTime={requestState.SendTime:O}");
                    }
                }
                if (!canSend)
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, skipMessage ?? "设备 " + rspSearch.SN + " 取消本次设备信息请求重发");
                    // Only an in-flight network setting returns early and skips the invalid-IP
                    // check; any other cancellation still falls through to it.
                    if (settingInFlight)
                    {
                        return;
                    }
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceNetwork, $"设备 {rspSearch.SN} 发送设备信息请求，记录发包时间: {requestState.SendTime}");
                    // Unlike the new-device path, the serial number is passed with this request.
                    SendGetDeviceInfoArpRequest(liveDevice, arpPacket.SenderProtocolAddress, arpPacket.SenderHardwareAddress, rspSearch.SN);
                }
            }
            // Runs for every known device that was not stopped by an in-flight network setting.
            ApplyInvalidIpStatusIfNeeded(rspSearch.SN, "ArpSearchResponse");
        }
    }
}
