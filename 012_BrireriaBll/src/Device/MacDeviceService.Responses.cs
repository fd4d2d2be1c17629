/*
 * Handles replies from devices found through ARP. It moves each device's status toward IPNotSet or
 * SetIpFailed when its IP is invalid or conflicts with another device, and it confirms or retries
 * a pending network configuration. A device query reply goes through SetDeviceInfoResponse to
 * ProcessArpPacket inside a perf trace. A network-setting reply is matched to a device SN by its
 * sender MAC. Based on the reply's error code, it finishes, retries or fails the pending IP
 * allocation, and publishes a StaticIPSettingResult message. Shared per-SN state lives in
 * _deviceInfoRequestStates, _snToMacMapping, _snToNetworkInfoMapping and _macToIpMapping. Helpers
 * at the end look up a local interface's type, IPv4 address or gateway by MAC.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Threading;
using brireria.Core.Device;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Base;
using PacketDotNet;
using SharpPcap;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// MAC地址设备服务类
    /// 实现双向链表结构：MAC->SN 和 MAC->IP
    /// </summary>
    public partial class MacDeviceService
    {
        /// <summary>
        ///     IP占用状态
        /// </summary>
        private class IpOccupationInfo
        {
            /// <summary>
            ///     占用状态
            /// </summary>
            public int Status { get; set; }

            /// <summary>
            ///     占用IP的设备SN
            /// </summary>
            public string OwnerSn { get; set; } = string.Empty;
        }

        /// <summary>
        ///     待确认分配的IP信息
        /// </summary>
        private class PendingIpAllocationInfo
        {
            /// <summary>
            ///     新分配的IP地址
            /// </summary>
            public string AllocatedIp { get; set; } = string.Empty;

            /// <summary>
            ///     发送NetworkInfo时设备原本的IP（当前IP）
            /// </summary>
            public string OldAllocatedIp { get; set; } = string.Empty;
        }

        /// <summary>
        ///     一次 IP 分配/设置流程的耗时时间点。
        /// </summary>
        private sealed class IpAllocationTimingState
        {
            /// <summary>
            /// Timing for one allocation flow: the trace id, the UTC start point, and the
            /// milliseconds spent choosing an IP. IpPickMs is the only field that can change after
            /// the object is created.
            /// </summary>
            public string TraceId { get; init; } = string.Empty;
            public DateTime StartUtc { get; init; }
            public double IpPickMs { get; set; }
        }

        /// <summary>
        /// Per-SN request state for device info and network configuration. SetNetworkInfoResponse
        /// reads and updates Status, SendTime and NetworkInfoRetryCount. It relies on the three
        /// LastNetworkInfo* fields still holding the last target IP, MAC and payload, so a failed
        /// third packet can be sent again.
        /// </summary>
        private class DeviceInfoRequestState
        {
            /// <summary>
            ///     当前请求状态
            /// </summary>
            public DeviceInfoRequestStatus Status { get; set; }

            /// <summary>
            ///     当前请求发送时间
            /// </summary>
            public DateTime SendTime { get; set; } = DateTime.MinValue;

            /// <summary>
            ///     IP 切换过渡期截止时间（UTC）。
            /// </summary>
            public DateTime IpSwitchingUntilUtc { get; set; } = DateTime.MinValue;

            /// <summary>
            ///     IP 切换过渡期占用的设备 IP。
            /// </summary>
            public string? IpSwitchingAllocatedIp { get; set; }

            /// <summary>
            ///     上一次发起网络配置的 UTC 时间。
            /// </summary>
            public DateTime LastNetworkSettingAttemptUtc { get; set; } = DateTime.MinValue;

            /// <summary>
            ///     发送超时次数
            /// </summary>
            public int TimeoutCount { get; set; }

            /// <summary>
            ///     网络配置重试次数
            /// </summary>
            public int NetworkInfoRetryCount { get; set; }

            /// <summary>
            ///     网络信息请求目标IP
            /// </summary>
            public IPAddress? LastNetworkInfoDstIp { get; set; }

            /// <summary>
            ///     网络信息请求目标MAC
            /// </summary>
            public PhysicalAddress? LastNetworkInfoMacAddress { get; set; }

            /// <summary>
            ///     网络信息请求负载
            /// </summary>
            public DeviceNetworksInfo? LastNetworkInfoPayload { get; set; }
        }

        /// <summary>
        /// Holds the same values SetDeviceInfoResponse receives for one received packet, plus an SN
        /// that may already have been resolved. All properties except PreResolvedSn are required
        /// and set once.
        /// </summary>
        private sealed class DeviceSearchPacketSnapshot
        {
            public required string SenderMac { get; init; }
            public required string SenderIP { get; init; }
            public required NovaFrame NovaFrame { get; init; }
            public required ILiveDevice LiveDevice { get; init; }
            public required ArpPacket ArpPacket { get; init; }
            public string? PreResolvedSn { get; init; }
        }

        /// <summary>
        /// Keeps queued and running flags for a first task and a processable task separately,
        /// together with at most one packet snapshot. Sync is a fixed per-instance object that the
        /// code handling these flags can lock on.
        /// </summary>
        private sealed class DeviceSearchCoalesceState
        {
            public bool FirstTaskQueued { get; set; }
            public bool FirstTaskRunning { get; set; }
            public bool ProcessableTaskQueued { get; set; }
            public bool ProcessableTaskRunning { get; set; }
            public DeviceSearchPacketSnapshot? ProcessableSnapshot { get; set; }
            public object Sync { get; } = new object();
        }

        /// <summary>
        /// Picks the status a conflicting device should move to. With no network-info entry, or one
        /// with a null or empty Networks list, it returns IPNotSet. If any network has
        /// IsNetworkModified set, or any has Dhcp == 1, it returns SetIpFailed. Otherwise it
        /// returns IPNotSet. Example: a single network with Dhcp = 0 and no modification gives
        /// IPNotSet, while a second network with Dhcp = 1 turns the result into SetIpFailed.
        /// </summary>
        private DeviceStatus ResolveConflictTargetStatus(string sn)
        {
            if (!_snToNetworkInfoMapping.TryGetValue(sn, out var networkInfo) || networkInfo.Networks == null ||
                networkInfo.Networks.Count == 0)
                return DeviceStatus.IPNotSet;

            if (networkInfo.Networks.Any(network => network.IsNetworkModified))
                return DeviceStatus.SetIpFailed;

            if (networkInfo.Networks.Any(network => network.Dhcp == 1)) return DeviceStatus.SetIpFailed;

            return DeviceStatus.IPNotSet;
        }

        /// <summary>
        /// Moves a device in an IP conflict to the status chosen by ResolveConflictTargetStatus.
        /// The scene string is only passed on to logs and to the reset. Devices that are unknown,
        /// NotVisible, already at the target, or in a status between NotVisible and IPNotSet are
        /// left unchanged.
        /// </summary>
        private void ApplyConflictTargetStatusIfNeeded(string sn, string scene)
        {
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var currentDevice) || currentDevice == null)
                return;

            var targetStatus = ResolveConflictTargetStatus(sn);
            // NotVisible devices are never converged here, and matching the target already means
            // there is nothing to do.
            if (currentDevice.Status == DeviceStatus.NotVisible || currentDevice.Status == targetStatus) return;

            // 处于正常状态的设备不做收敛
            if (currentDevice.Status is > DeviceStatus.NotVisible and < DeviceStatus.IPNotSet) return;
            // Before a device moves from IPNotSet up to SetIpFailed, the network-info mapping is
            // read again. If the entry is now missing or has no networks, the device stays as it
            // is.
            if (currentDevice.Status == DeviceStatus.IPNotSet && targetStatus == DeviceStatus.SetIpFailed)
            {
                if (!_snToNetworkInfoMapping.TryGetValue(sn, out var temporaryNetworkInfo) ||
                    temporaryNetworkInfo.Networks == null || temporaryNetworkInfo.Networks.Count == 0)
                {
                    return;
                }
            }

            // SetIpFailed is written only through the conditional update. If DeviceManager reports
            // the device as not ARP-visible, the update is skipped and only a debug line is
            // logged.
            if (targetStatus == DeviceStatus.SetIpFailed)
            {
                if (DeviceManager.Instance.UpdateDeviceStatusIfArpVisibleForConflict(sn,
                        new DeviceUpdateModel(targetStatus)))
                {
                    NLogHelper.LogInfo(LogModuleType.ArpAguisition,
                        $"ARP状态收敛: 列表同IP冲突，置为{targetStatus}, sn={sn}, scene={scene}, oldStatus={currentDevice.Status}, isIpValid={currentDevice.IsIpValid}, network={BuildNetworkInfoLogSummary(_snToNetworkInfoMapping.GetValueOrDefault(sn))}");
                    return;
                }

                NLogHelper.LogDebug(LogModuleType.ArpAguisition,
                    $"ARP状态收敛跳过(ArpNotVisible): sn={sn}, scene={scene}, targetStatus={targetStatus}, currentStatus={currentDevice.Status}");
                return;
            }

            // This branch is only reached when the target is IPNotSet, so the log is written
            // before the update that always runs.
            NLogHelper.LogInfo(LogModuleType.ArpAguisition,
                $"ARP状态收敛: 列表同IP冲突，置为{targetStatus}, sn={sn}, scene={scene}, oldStatus={currentDevice.Status}, isIpValid={currentDevice.IsIpValid}, network={BuildNetworkInfoLogSummary(_snToNetworkInfoMapping.GetValueOrDefault(sn))}");

            DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(targetStatus));

            // Resetting the request state is needed only for IPNotSet, so the allocation flow can
            // pick the device up again. SetIpFailed returned earlier and never reaches this point.
            if (targetStatus == DeviceStatus.IPNotSet)
            {
                // 冲突后进入 IP 未设置：重置请求状态，允许后续按流程重试。
                ResetDeviceInfoRequestForIpNotSetAllocation(sn, scene);
            }
        }

        /// <summary>
        /// Handles a device whose IsIpValid is false. Conflict cases are handed to
        /// ApplyConflictTargetStatusIfNeeded. In all other cases the device goes to IPNotSet and
        /// its request state is reset. Blank SNs, unknown devices and devices with a valid IP are
        /// ignored.
        /// </summary>
        private void ApplyInvalidIpStatusIfNeeded(string sn, string scene)
        {
            if (string.IsNullOrWhiteSpace(sn)) return;
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var currentDevice) || currentDevice == null)
                return;
            if (currentDevice.IsIpValid) return;

            // A conflict reported by DeviceManager, or network info that would resolve to
            // SetIpFailed, sends the device down the conflict path. The simple IPNotSet fallback
            // below is then skipped.
            if (DeviceManager.Instance.HasIpConflictForDevice(sn) ||
                ResolveConflictTargetStatus(sn) == DeviceStatus.SetIpFailed)
            {
                ApplyConflictTargetStatusIfNeeded(sn, scene);
                return;
            }

            // NotVisible devices are left alone, and IPNotSet devices are already where this path
            // would put them, so neither is logged or reset again.
            if (currentDevice.Status is DeviceStatus.NotVisible or DeviceStatus.IPNotSet) return;

            NLogHelper.LogInfo(LogModuleType.ArpAguisition,
                $"ARP状态收敛: 将设备置为IPNotSet, sn={sn}, scene={scene}, oldStatus={currentDevice.Status}, isIpValid={currentDevice.IsIpValid}");
            DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.IPNotSet));
            ResetDeviceInfoRequestForIpNotSetAllocation(sn, scene);
        }

        #region 网卡接口与IP映射查询

        /// <summary>
        /// 获取设备接口类型
        /// </summary>
        /// <param name="macAddress">设备Mac地址</param>
        /// <returns>设备接口类型，如果未找到返回null</returns>
        private NetworkInterfaceType? GetDeviceInterfaceType(PhysicalAddress macAddress)
        {
            try
            {
                // Both sides are normalized to uppercase hex with "-" and ":" removed before
                // comparing. Example: "aa-bb-cc-dd-ee-ff" and "AABBCCDDEEFF" compare equal.
                var targetMac = macAddress.ToString().Replace("-", "").Replace(":", "").ToUpper();

                // 遍历所有网络接口，查找匹配的接口类型
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up can match. Interfaces with no physical address,
                    // such as ones returning an empty byte array, are skipped.
                    if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                    var interfaceMac = networkInterface.GetPhysicalAddress();
                    if (interfaceMac == null || interfaceMac.GetAddressBytes().Length == 0) continue;

                    var interfaceMacStr = interfaceMac.ToString().Replace("-", "").Replace(":", "").ToUpper();

                    // 匹配MAC地址
                    if (interfaceMacStr != targetMac) continue;
                    // The first matching interface wins.
                    return networkInterface.NetworkInterfaceType;
                }
            }
            catch (Exception ex)
            {
                // Any exception from enumerating interfaces is logged, and the method then falls
                // through to null, the same result as when no interface matches.
                NLogHelper.LogError("获取设备接口类型时发生错误", ex);
            }

            return null;
        }

        /// <summary>
        ///     是否存在映射到指定IP的MAC地址
        /// </summary>
        public bool HasIpMapping(string ipAddress)
        {
            // Addresses that IsUsableDeviceIp rejects are never reported as mapped. Otherwise any
            // MAC whose mapped IP equals the argument, ignoring case, counts as a match.
            if (!IsUsableDeviceIp(ipAddress))
                return false;

            return _macToIpMapping.Values.Any(x =>
                string.Equals(x, ipAddress, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region 接收处理主流程

        /// <summary>
        ///     设置设备信息响应
        /// </summary>
        private async Task SetDeviceInfoResponse(string senderMac, string senderIP, NovaFrame novaFrame
            , ILiveDevice liveDevice, ArpPacket arpPacket, string? perfTraceId = null, DateTime? perfEnqueueUtc = null)
        {
            // The perf scope may be null, so it is completed with a null-conditional call in the
            // finally block. The context key is built from the sender MAC and IP.
            var perf = DevicePerfTraceLogger.TryBegin(
                "ArpRecvDs",
                perfTraceId: perfTraceId,
                perfEnqueueUtc: perfEnqueueUtc,
                contextKey: BuildDevicePerfContext(senderMac, senderIP),
                senderMac: senderMac,
                senderIP: senderIP);
            try
            {
                // The marker is written only when a trace id was passed and an allocation timing
                // is already running for it. The SN comes from scanning _snToMacMapping for the
                // sender MAC. When nothing matches, the SN is empty and the marker is skipped.
                if (perfTraceId is not null && IpAllocationTimingStarted(perfTraceId))
                {
                    var senderSn = (from kvp in _snToMacMapping
                        where kvp.Value == senderMac
                        select kvp.Key).FirstOrDefault() ?? "";
                    if (senderSn.Length > 0)
                        IpAllocationMark(senderSn, perfTraceId, "DeviceInfoResponse 进入处理(ARP采集分派后)");
                }

                // 插入表结构 异常检测&处理
                await ProcessArpPacket(senderMac, senderIP, novaFrame, liveDevice, arpPacket)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Because this sits in finally, the trace is closed even if ProcessArpPacket
                // throws. The status and reason passed here are fixed values.
                _ = perf?.Complete(status: "ok", resultReason: "设备查询回包解析完成");
            }
        }

        /// <summary>
        ///     设置网络信息响应
        ///     解绑pending分配的IP
        /// </summary>
        private Task SetNetworkInfoResponse(string senderMac, string senderIP, NovaFrame novaFrame)
        {
            // The trace id is used only in the start and end log lines that bracket this method.
            var traceId = CreatePerfTraceId("SetNetworkInfo", senderMac, senderIP);
            const LogModuleType log = LogModuleType.ArpAguisition;
            NLogHelper.LogInfo(log,
                $"[Perf][SetNetworkInfo] 开始处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}");
            try
            {
                NLogHelper.LogInfo(LogModuleType.ArpAguisition, "接收到Arp网络设置信息包mac:" + senderMac + ",ip:" + senderIP);

                // 通过MAC地址找到对应的设备SN
                var targetSn = _snToMacMapping.FirstOrDefault(x => x.Value == senderMac).Key;
                if (targetSn != null)
                {
                    if (TryGetPendingAllocatedIp(targetSn, out var pendingAllocatedIp))
                    {
                        // An ErrorCode of 0 in the TLV body means the device accepted the network
                        // settings. Any other value goes to the failure branch.
                        if (novaFrame.Body.TlvData.ErrorCode == 0) // 成功响应
                        {
                            const LogModuleType logModuleType = LogModuleType.ArpAguisition;
                            NLogHelper.LogInfo(logModuleType,
                                $"设备 {targetSn} 网络配置确认成功，IP {pendingAllocatedIp} 已在第三包发送时占用");
                            CompleteIpAllocationTiming(targetSn, pendingAllocatedIp, true);

                            // 成功后更新设备状态
                            if (_deviceInfoRequestStates.TryGetValue(targetSn, out var networkSuccessState))
                            {
                                // The payload is read before ClearNetworkInfoRetryContext runs, so
                                // the IP-switching decision uses the payload that was actually
                                // sent.
                                var completedLastNetworkInfoPayload = networkSuccessState.LastNetworkInfoPayload;
                                var shouldFinishIpSwitching = IsAutoAllocationNetworkPayload(completedLastNetworkInfoPayload);

                                networkSuccessState.Status = DeviceInfoRequestStatus.Success;
                                ClearNetworkInfoRetryContext(networkSuccessState);
                                // Only auto-allocation payloads start an IP-switching period for
                                // the new IP. Other payloads only mark the request as Success.
                                if (shouldFinishIpSwitching)
                                    MarkDeviceIpSwitching(targetSn, pendingAllocatedIp, networkSuccessState);
                                NLogHelper.LogInfo(LogModuleType.ArpAguisition,
                                    $"设备 {targetSn} 网络设置成功，恢复设备信息请求状态为Success");
                            }

                            // 发布成功消息
                            global::Base.MessageCenter.MessageCenter.Instance.Publish("StaticIPSettingResult",
                                new global::Base.MessageCenter.MessageEventArgs("StaticIPSettingResult", new
                                {
                                    SN = targetSn,
                                    IsSuccess = true,
                                    AllocatedIP = pendingAllocatedIp
                                }), DispatcherPriority.DataBind);
                            // The pending record is cleared after the result is published, so a
                            // second reply for the same SN finds no pending IP and logs a warning.
                            ClearPendingIpAllocation(targetSn);
                        }
                        else // 失败响应
                        {
                            var error = novaFrame.Body.TlvData.GetUserData<ArpErrorInfo>();
                            // When the frame carries no ArpErrorInfo, errorCode is 0, so it cannot
                            // count as a password error and the reply goes to the retry branch.
                            var errorCode = error?.errorCode ?? 0;
                            var shouldRetryNetworkInfo = false;

                            if (_deviceInfoRequestStates.TryGetValue(targetSn, out var networkFailState))
                            {
                                // A password verification error is final: no resend is tried, and
                                // the retry context is cleared right away.
                                if (IsPasswordVerificationError(errorCode))
                                {
                                    networkFailState.Status = DeviceInfoRequestStatus.Failed;
                                    ClearNetworkInfoRetryContext(networkFailState);
                                    NLogHelper.LogWarn(LogModuleType.ArpAguisition,
                                        $"设备 {targetSn} 网络配置密码校验失败，不重试第三包，errorCode=0x{errorCode:X4}, 原因：{error?.Error}");
                                }
                                else
                                {
                                    // The count is raised before the check, so failures 1 through
                                    // 5 may each trigger a resend and the sixth stops retrying. A
                                    // resend that cannot be sent, for example because the stored
                                    // payload, IP or MAC is missing, also ends the flow.
                                    networkFailState.NetworkInfoRetryCount += 1;
                                    if (networkFailState.NetworkInfoRetryCount <= 5 &&
                                        TryResendNetworkInfoArpRequest(targetSn, networkFailState))
                                    {
                                        networkFailState.Status = DeviceInfoRequestStatus.SettingNetworkInfo;
                                        // The send time is reset to local time so the resent third
                                        // packet is timed from now.
                                        networkFailState.SendTime = DateTime.Now;
                                        shouldRetryNetworkInfo = true;
                                        NLogHelper.LogWarn(LogModuleType.ArpAguisition,
                                            $"设备 {targetSn} 网络配置确认失败，执行第三包重试（{networkFailState.NetworkInfoRetryCount}/5），错误原因：{error?.Error}");
                                    }
                                    else
                                    {
                                        NLogHelper.LogWarn(LogModuleType.ArpAguisition,
                                            $"设备 {targetSn} 第三包失败回包后无法继续重试: retry={networkFailState.NetworkInfoRetryCount}/5, hasPayload={networkFailState.LastNetworkInfoPayload != null}, hasDstIp={networkFailState.LastNetworkInfoDstIp != null}, hasDstMac={networkFailState.LastNetworkInfoMacAddress != null}");
                                        networkFailState.Status = DeviceInfoRequestStatus.Failed;
                                        ClearNetworkInfoRetryContext(networkFailState);
                                    }
                                }
                            }

                            // While a retry is in flight the pending allocation and the timing are
                            // kept, so the next reply can still complete them.
                            if (shouldRetryNetworkInfo)
                                return Task.CompletedTask;

                            // IP不回滚：设备已有IP，不回收。
                            NLogHelper.LogWarn(LogModuleType.ArpAguisition,
                                $"设备 {targetSn} 网络配置确认失败且重试结束，不回收已分配IP，errorCode=0x{errorCode:X4}，错误原因：{error?.Error}");
                            // The allocated IP is not released on final failure. The timing is
                            // closed as failed, with the device's error text as the reason.
                            CompleteIpAllocationTiming(targetSn, pendingAllocatedIp, false, $"thirdPacketFailed:" + error?.Error);

                            // 发布失败消息
                            global::Base.MessageCenter.MessageCenter.Instance.Publish("StaticIPSettingResult",
                                new global::Base.MessageCenter.MessageEventArgs("StaticIPSettingResult", new
                                {
                                    SN = targetSn,
                                    IsSuccess = false,
                                    AllocatedIP = pendingAllocatedIp,
                                    Error = error?.Error,
                                    ErrorCode = errorCode
                                }), DispatcherPriority.DataBind);
                            // Clearing happens on the final failure path as well, and only after
                            // the failure message has been published.
                            ClearPendingIpAllocation(targetSn);
                        }
                    }
                    else
                        NLogHelper.LogWarn(LogModuleType.ArpAguisition,
                            "设备 " + targetSn + " 没有分配的IP记录");
                }
            }
            finally
            {
                NLogHelper.LogInfo(log,
                    $"[Perf][SetNetworkInfo] 结束处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}");
            }

            // All work here is synchronous, so a completed task is returned on every path.
            return Task.CompletedTask;
        }

        #endregion

        #region 本机网卡地址解析

        /// <summary>
        ///     获取本机指定网卡接口的IP地址
        ///     根据传入的网卡接口属性，从设备MAC地址中提取匹配的IP地址
        /// </summary>
        /// <param name="liveDevice">网卡接口对象</param>
        /// <returns>匹配的IP地址，如果找不到返回null</returns>
        private IPAddress? GetDeviceIPAddress(ILiveDevice liveDevice)
        {
            // 从liveDevice中获取MAC地址
            if (liveDevice.MacAddress != null)
                return GetDeviceIPAddress(liveDevice.MacAddress);

            // A live device without a MAC address cannot be matched to an interface, so no address
            // is returned.
            return null;
        }

        /// <summary>
        /// 获取设备网关IP地址
        /// </summary>
        private IPAddress? GetGatewayIPAddress(PhysicalAddress macAddress)
        {
            // The gateway comes from the same MAC lookup as the IPv4 address. A failed lookup
            // returns null, and a found entry may still carry a null gateway.
            if (!TryGetNetworkInterfaceConfigByMac(macAddress, out var networkInterfaceAddressInfo))
                return null;

            return networkInterfaceAddressInfo?.Gateway;
        }

        /// <summary>
        ///     获取本机设备IP地址
        ///     通过MAC地址精确匹配来查找对应的IP地址
        /// </summary>
        private IPAddress? GetDeviceIPAddress(PhysicalAddress macAddress)
        {
            // Returns the IPv4 address stored for the interface whose MAC matches. It is null when
            // no interface matches or when the matched entry has no address.
            if (!TryGetNetworkInterfaceConfigByMac(macAddress, out var networkInterfaceAddressInfo))
                return null;

            return networkInterfaceAddressInfo?.IPv4Address;
        }
        #endregion

        #region DTO 与报文快照类型

        /// <summary>
        ///     网络接口地址信息类
        /// </summary>
        private sealed class NetworkInterfaceAddressInfo
        {
            /// <summary>
            /// Holds three nullable addresses that are set once in the constructor and cannot
            /// change afterwards.
            /// </summary>
            public NetworkInterfaceAddressInfo(IPAddress? ipv4Address, IPAddress? subnetMask, IPAddress? gateway)
            {
                IPv4Address = ipv4Address;
                SubnetMask = subnetMask;
                Gateway = gateway;
            }

            /// <summary>
            /// IPv4地址
            /// </summary>
            public IPAddress? IPv4Address { get; }

            /// <summary>
            /// 子网掩码
            /// </summary>
            public IPAddress? SubnetMask { get; }

            /// <summary>
            /// 网关地址
            /// </summary>
            public IPAddress? Gateway { get; }
        }

        #endregion
    }
}
