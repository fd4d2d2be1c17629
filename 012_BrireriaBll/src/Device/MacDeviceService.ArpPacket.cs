/*
 * Handles a device's reply to a device info request, sent over ARP: it reads the reported network
 * settings from the frame's TLV user data and finds the serial number whose mapped MAC equals the
 * sender MAC. It then updates that device's request state and caches the settings and the capture
 * device for other modules. Last, it decides whether to give the device a static IP and send the
 * network settings packet. State is shared with the rest of the class through the per-serial
 * dictionaries and the request state objects. The caller's optional trace id and enqueue time tie
 * these log lines to the step that queued the packet.
 */
using Brireria.Base.DB;
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Network;
using Brireria.Base.Threading;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using PacketDotNet;
using Brireria.Bll.ArpExtensions;
using SharpPcap;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using LogHelper = Brireria.Base.Log.NLogHelper;
using Brireria.Core.Device.Model.Device;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;

namespace Brireria.Bll.Device
{
    public partial class MacDeviceService
    {
        /// <summary>
        /// Handles a device info reply for SetDeviceInfoResponse. Every path, including early
        /// returns, passes through the finally block, which writes the closing timing line.
        /// </summary>
        private async Task ProcessArpPacket(string senderMac, string senderIP, NovaFrame novaFrame, ILiveDevice liveDevice, ArpPacket arpPacket, string perfTraceId = null, DateTime? perfEnqueueUtc = null)
		{
            // Reusing the caller's trace id lets the queueing log and this worker's log be
            // matched; without one a fresh id is made from the sender's MAC and IP.
            var traceId = perfTraceId ?? CreatePerfTraceId("DeviceInfoGet", senderMac, senderIP);
            var deviceInfoSw = Stopwatch.StartNew();
            // Only present when the caller passed an enqueue time, e.g. a packet queued 250 ms
            // earlier gives 250.0; its presence switches on every detailed step-timing log below.
            double? queueWaitMs = perfEnqueueUtc.HasValue
                ? (DateTime.UtcNow - perfEnqueueUtc.Value).TotalMilliseconds
                : null;
			if (queueWaitMs.HasValue)
			{
				LogHelper.LogInfo(LogModuleType.Device, $"[Perf][第二包][DeviceInfoGet] 开始 traceId={traceId} queueWaitMs={queueWaitMs.Value:F1} senderMac={senderMac} senderIP={senderIP}", "SetDeviceInfoResponse");
			}
			else
			{
				LogHelper.LogInfo(LogModuleType.Device, $"[Perf][DeviceInfoGet] 开始处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}", "SetDeviceInfoResponse");
			}
            try
            {
				LogHelper.LogInfo(LogModuleType.Device, $"接收到Arp设备信息包mac:{senderMac},ip:{senderIP},arp:{arpPacket.PayloadData}", "SetDeviceInfoResponse");

                // Taken after the first log line so that the parse time below (msParseUserData
                // minus this) does not include the cost of that logging.
                var msFlushLog0 = deviceInfoSw.ElapsedMilliseconds;
                // When the user data cannot be read as DeviceNetworksInfo the whole body is
                // skipped and only the closing log in finally runs.
                var deviceNetworksInfo = novaFrame.Body.TlvData.GetUserData<DeviceNetworksInfo>();
                var msParseUserData = deviceInfoSw.ElapsedMilliseconds;
                if (queueWaitMs.HasValue)
				{
                    LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} ms_toFirstLogEnd={msFlushLog0}ms d_parseUserData={msParseUserData - msFlushLog0}ms totalSoFar={msParseUserData}ms");
                }
				if (deviceNetworksInfo != null)
				{
                    // Reverse lookup by a linear scan of the mapping, using exact string equality
                    // with senderMac; if nothing matches, Key is the default null, and if several
                    // serials share the MAC, whichever is enumerated first is used.
                    var sn = _snToMacMapping.FirstOrDefault(x => x.Value == senderMac).Key;
                    var msSnLookup = deviceInfoSw.ElapsedMilliseconds;
					if (queueWaitMs.HasValue)
					{
                        LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_snLookup={msSnLookup - msParseUserData}ms sn={sn ?? "(null)"}");
                    }
					// An unknown sender MAC ends processing here, so replies from unregistered
					// devices change no state.
					if (sn != null)
					{
                        //更新设备最新的Arp处理时间
                        brireria.Core.Device.DeviceManager.Instance.TouchDeviceArpTime(sn, "ArpDeviceInfoResponse");
                        // Captured inside the lock but acted on later, after the reply has been
                        // cached, so a device in network setting still gets its stored info
                        // refreshed before the early exit.
                        bool isNetworkSettingInFlight = false;
						if (_deviceInfoRequestStates.TryGetValue(sn, out var state))
						{
                            // The state object is the lock, so this read of the old status and the
                            // change to Success cannot interleave with other code that locks the
                            // same state.
                            lock (state)
                            {
                                var previousStatus = state.Status;
                                isNetworkSettingInFlight = IsNetworkSettingInFlight(state.Status);
                                //如果设备信息状态信息不是在进行网络设置的时候，那么将其设置为发送成功状态，如果正在网络设置中则忽略本轮设备信息回复，避免重复分配/下发
                                if (!isNetworkSettingInFlight)
                                {
                                    // Marking Success here comes before the online check below, so
                                    // an online device's request is also recorded as answered.
                                    state.Status = DeviceInfoRequestStatus.Success;
                                    LogHelper.LogInfo(LogModuleType.Device, $"设备 {sn} 设备信息请求回复成功，status {previousStatus}->{state.Status}");
                                }
								else
								{
                                    LogHelper.LogInfo(LogModuleType.Device, $"设备 {sn} 当前处于网络设置中状态，忽略重复设备信息回包（不再重新分配IP/下发网络配置），status={previousStatus}");
                                }
                            }
                        }
                        // Everything from the serial lookup to this point is reported as one
                        // interval named touchAndStateLock.
                        var msTouchAndStateLock = deviceInfoSw.ElapsedMilliseconds;
						if (queueWaitMs.HasValue)
						{
                            LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_touchAndStateLock={msTouchAndStateLock - msSnLookup}ms");
                        }
                        // 存储原始网络信息，供其他模块使用
                        var originalNetworkInfo = CloneDeviceNetworksInfo(deviceNetworksInfo);
                        // The cache gets the clone, not deviceNetworksInfo itself, which is later
                        // rewritten with the allocated IP, mask and gateway before being sent.
                        _snToNetworkInfoMapping[sn] = originalNetworkInfo;
						LogHelper.LogInfo(LogModuleType.Device, $"已保存设备 {sn} 的原始网络信息");

                        // 打印设备网络基本信息
                        var debugNetwork = originalNetworkInfo.Networks?.FirstOrDefault();
						LogHelper.LogInfo(LogModuleType.Device, $"设备网络信息 sn={sn}, dhcp={debugNetwork?.Dhcp.ToString() ?? "-"}, modified={debugNetwork?.IsNetworkModified.ToString() ?? "-"}, ip={debugNetwork?.Ip ?? "-"}");

						//发布事情通知该设备上报了信息
						var firstDevInfo = originalNetworkInfo.Networks?.Count > 0 ? originalNetworkInfo.Networks[0].Dhcp : 0;
                        // The event carries the serial and the DHCP flag of the first network, or
                        // 0 when the device reports no networks.
                        MessageCenter.Instance.Publish(
                            "DeviceOriginalNetworkInfoReceived",
                            new MessageEventArgs("DeviceOriginalNetworkInfoReceived", new Tuple<string, int>(sn, firstDevInfo)),
                            DispatcherPriority.DataBind
                        );

                        // 存储liveDevice（供其他模块使用）
                        _snToLiveDeviceMapping[sn] = liveDevice;

                        // 非ARP管理的无效IP：让状态机处理（仅更新配置vs实际差异）
                        ApplyInvalidIpStatusIfNeeded(sn, "ArpDeviceInfoResponse");
                        // Covers the cache writes, the event publish and the invalid IP update
                        // that happened since the state lock.
                        var msCloneAndApplyInvalid = deviceInfoSw.ElapsedMilliseconds;
						if (queueWaitMs.HasValue)
						{
                            LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_cloneAndApplyInvalid={msCloneAndApplyInvalid - msTouchAndStateLock}ms");
                        }

						// 如果设备已经BOOT或在线状态,不需要重新配置网络
						if (_treeDeviceDic.TryGetValue(sn, out var treeDevice))
                        {
							// A device already in Boot or Online has its IP switching marker
							// cleared and gets no new settings; this check runs before the
							// in-flight check, so it wins when both apply.
							if (treeDevice.DeviceModel.Status == DeviceStatus.Boot ||
								treeDevice.DeviceModel.Status == DeviceStatus.Online)
							{
								ClearDeviceIpSwitching(sn, "deviceOnline");
								LogHelper.LogInfo(LogModuleType.Device, $"{sn} 设备已在线，不需要继续发包");
								if (queueWaitMs.HasValue)
								{
                                    LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} earlyExit=online totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                                }
								// The return still runs the finally block, which writes the
								// closing timing line.
								return;
							}
						}
						// A reply that arrives while the settings packet is outstanding stops
						// here, so the same device is not given a second IP.
						if (isNetworkSettingInFlight)
						{
							if (queueWaitMs.HasValue)
							{
                                LogHelper.LogInfo(LogModuleType.Device, $"[Perf][第二包][DeviceInfoGet] traceId={traceId} earlyExit=networkSettingInProgress totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                            }
							return;
						}
                        // IP 切换中时第二包可能为 0.0.0.0，忽略该 Arp 回复，
                        // 避免重复执行连通性检测与重分配
						if (ShouldIgnoreZeroIpDuringIpSwitching(sn, senderIP))
						{
							LogHelper.LogInfo(LogModuleType.Device, $"设备 {sn} 第三包已成功且IP切换中，忽略0.0.0.0第二包触发的连通性检测/重分配 senderIP={senderIP}");
							if (queueWaitMs.HasValue)
							{
                                LogHelper.LogInfo(LogModuleType.Device, $"[Perf][第二包][DeviceInfoGet] traceId={traceId} earlyExit=ipSwitchingZeroIp totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                            }
							return;
						}
                        // Starts as true: a network that decides nothing, such as one with an
                        // empty IP and DHCP off, leaves it set, and the loop goes on to the next
                        // network.
                        bool needSendNetworkInfo = true;
                        // Worked out once before the loop, because an AddError device skips the
                        // ping test and is always given a new address.
                        var isDeviceModelAddErrorForIpConflict = _treeDeviceDic.TryGetValue(sn, out var ipConflictTreeDevice)
                                                                 && ipConflictTreeDevice.DeviceModel.Status == DeviceStatus.AddError;
                        var msBeforeNetworkLoop = deviceInfoSw.ElapsedMilliseconds;
						if (deviceNetworksInfo.Networks != null)
                        {
                            // Each network is checked in a fixed order (modified by user, then
                            // DHCP on, then static IP reachability), and the first network that
                            // decides the outcome stops the loop with break.
                            foreach (var network in deviceNetworksInfo.Networks)
                            {
								if (network.IsNetworkModified)
								{
                                    LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 的网卡 {network.Index} IsNetworkModified=true，不需要设置网络信息");
                                    // A user-modified network is never overwritten, whatever the
                                    // device's status is.
                                    needSendNetworkInfo = false;
                                    //设备不在线且未处于IP冲突时，尝试置为IPConflict
                                    if (_treeDeviceDic.TryGetValue(sn, out var modifiedTreeDevice)
                                        && modifiedTreeDevice.DeviceModel.Status != DeviceStatus.Boot
                                        && modifiedTreeDevice.DeviceModel.Status != DeviceStatus.Online
                                        && modifiedTreeDevice.DeviceModel.Status != DeviceStatus.IPConflict)
                                    {
                                        // The move to IPConflict only happens when DeviceManager
                                        // accepts it; a false result is only logged at debug
                                        // level.
                                        if (brireria.Core.Device.DeviceManager.Instance.UpdateDeviceStatusIfArpVisibleForConflict(
                                            sn,
                                            new DeviceUpdateModel(DeviceStatus.IPConflict)))
                                        {
                                            LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 不在线且IsNetworkModified=true，置为IPConflict");
                                        }
                                        else
                                        {
                                            LogHelper.LogDebug(LogModuleType.Device,$"设备 {sn} 不在线且IsNetworkModified=true，但ARP不可见，跳过IPConflict推进");
                                        }
                                    }
                                    break;
                                }
								if (network.Dhcp == 1)
								{
                                    LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 的网卡 {network.Index} 开启了DHCP，不需要设置网络信息");
                                    // With DHCP on the device gets its own address, so no static
                                    // settings are pushed.
                                    needSendNetworkInfo = false;
                                    break;
                                }
                                //检测Ip连通性，如果连通则不分配ip
                                if (!string.IsNullOrEmpty(network.Ip) && network.Dhcp == 0)
								{
                                    // AddError 时 IPNotSet：不判连通性，直接继续自动分配
                                    if (isDeviceModelAddErrorForIpConflict)
                                    {
                                        // Set again explicitly, and the break skips both the ping
                                        // and any later networks.
                                        needSendNetworkInfo = true;
                                        LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} IPNotSet待自动分配(IsNetworkModified=false)，忽略ping连通性检测 ip={network.Ip}");
                                        break;
                                    }
                                    // The ping only runs when the device's IP lies in the range of
                                    // the capturing adapter; an address outside it is treated as
                                    // unreachable without a ping.
                                    if (liveDevice.MacAddress != null && IsInCurrentNetworkRange(network.Ip, liveDevice.MacAddress))
									{
                                        var pingSw = Stopwatch.StartNew();
										// The handler waits here for up to the 1000 passed as
										// timeout; no lock is held across this await.
										bool pingSuccess = await PingIPAddress(network.Ip, 1000);
										if (queueWaitMs.HasValue)
										{
                                            LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_pingMs={pingSw.ElapsedMilliseconds} ip={network.Ip} pingOk={pingSuccess}");
                                        }
										if (pingSuccess)
										{
                                            LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 的IP {network.Ip} 连通，不需要设置网络信息");
                                            needSendNetworkInfo = false;
                                            break;
                                        }
									}
                                    // Reached both after a failed ping and when the ping was
                                    // skipped because the adapter MAC is null or the IP is out of
                                    // range; the loop then goes on to the next network.
                                    LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 的IP {network.Ip} 不连通，需要设置网络信息");
                                }
                            }
						}
						var msNetworkLoop = deviceInfoSw.ElapsedMilliseconds;
						if (queueWaitMs.HasValue)
						{
                            LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_networkLoop={msNetworkLoop - msBeforeNetworkLoop}ms needSendNetworkInfo={needSendNetworkInfo}");
                        }
						// 如果需要设置网络信息
						if (needSendNetworkInfo && deviceNetworksInfo.Networks?.Count > 0)
						{
							// 先在DeviceManager层检查和应用冲突状态（确保状态一致性）
							if (brireria.Core.Device.DeviceManager.Instance.HasIpConflictForDevice(sn))
							{
                                // Any known IP conflict is applied to the device status before an
                                // address is picked, so the status agrees with DeviceManager
                                // during allocation.
                                ApplyConflictTargetStatusIfNeeded(sn, "ArpDeviceInfoResponseBeforeAlloc");
                            }

                            // 获取锁，检查是否已经在处理网络设置流程
                            if (!TryBeginNetworkInfoSetting(sn))
                            {
                                // A reply that loses the race for the network setting step leaves
                                // here, so only one allocation runs per serial.
                                LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 已处于网络设置流程中，跳过重复下发");
								if (queueWaitMs.HasValue)
								{
                                    LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} earlyExit=duplicateNetworkSetting totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                                }
								return;
							}

                            // **重要**: 一旦标记设备进入网络设置流程，暂时不重复发送设备信息请求，避免重复分配/下发配置。
                            BeginIpAllocationTiming(sn);
                            // Allocation timing starts only after the network setting step has
                            // been claimed, so each timing record belongs to one allocation.
                            LogHelper.LogInfo(LogModuleType.Device, $"设备 {sn} 开始网络设置流程（暂不重复发送设备信息请求）");

							// 获取ArpProxy的网卡MAC地址（用于ARP包的源MAC）
							var nicMac = liveDevice.MacAddress?.ToString();
							// Without the adapter MAC no address can be looked up, so the timing
							// record is closed as failed with reason noNicMac.
							if (string.IsNullOrEmpty(nicMac))
							{
                                LogHelper.LogWarn(LogModuleType.Device, $"设备 {sn} 的网卡MAC地址为空，无法获取可用IP");
                                CompleteIpAllocationTiming(sn, null, false, "noNicMac");
								if (queueWaitMs.HasValue)
								{
                                    LogHelper.LogInfo(LogModuleType.Device, $"[Perf][第二包][DeviceInfoGet] traceId={traceId} earlyExit=noNicMac totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                                }
								return;
							}

                            var availableIpSw = Stopwatch.StartNew();
                            // 获取可用IP地址
                            var ip = await GetAvailableIPAddress(nicMac, senderMac, sn);
                            // Kept as fractional milliseconds for the timing record, while the
                            // perf log below uses the whole-millisecond value.
                            var ipPickMs = availableIpSw.Elapsed.TotalMilliseconds;
							// The record exists only if BeginIpAllocationTiming registered one for
							// this serial; otherwise the pick time is only logged.
							if (_ipAllocationTimingBySn.TryGetValue(sn, out var pickTimingState))
							{
                                pickTimingState.IpPickMs = ipPickMs;
                            }
                            LogIpAllocationMilestone(sn, "IpComputed", ip, ipPickMs);
							if (queueWaitMs.HasValue)
							{
                                LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_getAvailableIpMs={availableIpSw.ElapsedMilliseconds}");
                            }

                            if (ip != null)
                            {
                                LogHelper.LogInfo(LogModuleType.Device,$"为设备 {sn} 计算得到可用IP: {ip}");

                                // 记录设备的分配IP（第三包发送成功后才真正占用）
                                SetPendingAllocatedIp(sn, ip);
                                LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 已记录分配IP {ip}（第三包发送后立即占用）");
                                LogHelper.LogInfo(LogModuleType.Device,$"IP {ip} 已在分配阶段标记为暂时占用，分配给设备 {sn}");

                                // Only the first network entry is given the new address, even when
                                // the device reports several.
                                var network = deviceNetworksInfo.Networks.FirstOrDefault();
								if (network != null)
								{
                                    // 获取设备所在子网的子网掩码和网关
                                    var subnetMask = GetDeviceSubnetMask(liveDevice.MacAddress);
                                    var gateway = GetGatewayIPAddress(liveDevice.MacAddress);

                                    network.Dhcp = 0; // 设置为静态IP
                                    network.Ip = ip;
                                    // A mask or gateway that cannot be found leaves the value the
                                    // device reported in the outgoing settings.
                                    if (subnetMask != null)
										network.SubnetMask = subnetMask.ToString();
                                    if (gateway != null)
                                        network.Gateway = gateway.ToString();

                                    LogHelper.LogInfo(LogModuleType.Device,$"为设备 {sn} 设置网络信息: {deviceNetworksInfo.SerializeObject()}");

									// Moving to SettingNetworkInfo with a zero retry count makes
									// later replies take the in-flight path at the state lock and
									// return early.
									if (_deviceInfoRequestStates.TryGetValue(sn, out var networkState))
									{
										networkState.Status = DeviceInfoRequestStatus.SettingNetworkInfo;
										networkState.SendTime = DateTime.Now;
										networkState.LastNetworkSettingAttemptUtc = DateTime.UtcNow;
										networkState.NetworkInfoRetryCount = 0;
										LogHelper.LogInfo(LogModuleType.Device, $"设备 {sn} 进入网络设置中状态，暂不重复发送设备信息请求");
									}

									// 发送设置网络信息的ARP包（使用第一次获取的senderIP和senderMac）
                                    var msBeforeSendThird = deviceInfoSw.ElapsedMilliseconds;
                                    // The packet is addressed using the ARP packet's own sender
                                    // protocol and hardware fields, and carries the edited
                                    // deviceNetworksInfo, not the cached clone.
                                    SendNetworkInfoArpRequest(liveDevice, arpPacket.SenderProtocolAddress,
                                                            arpPacket.SenderHardwareAddress, deviceNetworksInfo, sn);
                                    LogIpAllocationMilestone(sn, "ThirdPacketSent", ip);
									if (queueWaitMs.HasValue)
									{
                                        LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} d_sendThirdPacketPrepMs={deviceInfoSw.ElapsedMilliseconds - msBeforeSendThird}ms totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                                    }
                                }
                            }
							else
							{
                                // No address could be found for the device, so this path marks the
                                // device as failed.
                                LogHelper.LogWarn(LogModuleType.Device,$"无法为设备 {sn} 计算得到可用IP");
                                CompleteIpAllocationTiming(sn, null, false, "noAvailableIp");

								//模型存在时置为IPConflict
								if (_treeDeviceDic.ContainsKey(sn))
								{
                                    // The status becomes IPConflict only for devices that exist in
                                    // the device tree; the last argument is passed as true.
                                    brireria.Core.Device.DeviceManager.Instance.UpdateDeviceStatusInfo(
                                        sn,
                                        new DeviceUpdateModel(DeviceStatus.IPConflict), true);
                                }
								// 设置请求状态为失败
								if (_deviceInfoRequestStates.TryGetValue(sn, out var failedState))
								{
									// Failed together with a fresh send time records when this
									// attempt ended for the request state.
									failedState.Status = DeviceInfoRequestStatus.Failed;
									failedState.SendTime = DateTime.Now;
								}
								if (queueWaitMs.HasValue)
								{
                                    LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} exit=noAvailableIp totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                                }
                            }
						}
						else
						{
                            // Reached when a network ruled out new settings, or when the device
                            // reported no networks at all.
                            LogHelper.LogInfo(LogModuleType.Device,$"设备 {sn} 不需要设置网络信息");
							if (queueWaitMs.HasValue)
							{
                                LogHelper.LogInfo(LogModuleType.Device,$"[Perf][第二包][DeviceInfoGet] traceId={traceId} exit=noNeedSendNetwork totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms");
                            }
                        }
					}
                }
            }
            finally
            {
			    // Runs on every return and also when an exception leaves the try block; the
			    // detailed or the plain closing line is chosen by the same queueWaitMs test as the
			    // opening line.
			    if (queueWaitMs.HasValue)
			    {
                    LogHelper.LogInfo(LogModuleType.Device, $"[Perf][第二包][DeviceInfoGet] 结束 traceId={traceId} totalWorkerMs={deviceInfoSw.ElapsedMilliseconds}ms senderMac={senderMac} senderIP={senderIP}");
                }
			    else
			    {
                    LogHelper.LogInfo(LogModuleType.Device, $"[Perf][DeviceInfoGet] 结束处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}", "SetDeviceInfoResponse");
                }
            }
        }
        
    }
}
