/*
 * Tracks per-serial-number progress of device discovery and network setup, both carried in
 * ARP-based search packets. EnqueueDeviceSearchResponse routes each search response to the task
 * processor. For a resolvable SN, the first packet becomes its own task and later packets are
 * merged into one pending task that keeps only the newest snapshot. The run methods coordinate
 * through each SN's coalesce state and its Sync monitor. SetDeviceSerchResponse drops each SN's
 * first packet, caches MAC, capture device and derived key, then calls
 * ProcessDeviceSearchResponseCore; CheckAndUpdateTimeoutState times out WaitingResponse and
 * SettingNetworkInfo, resending the cached third packet up to five times.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using PacketDotNet;
using SharpPcap;
using TaskAsyncHelper = Brireria.Base.Utils.Helper.TaskAsyncHelper;

namespace Brireria.Bll.Device
{
    public partial class MacDeviceService
    {
        /// <summary>
        /// 检查设备信息请求与第三包网络设置的超时状态
        /// </summary>
        private void CheckAndUpdateTimeoutState(string sn)
        {
            // When no state is recorded for the SN nothing happens; this method never creates
            // state.
            if (_deviceInfoRequestStates.TryGetValue(sn, out var state))
            {
                // 获取设备信息超时：超时次数达到上限且设备不在线时，标记为IPConflict（冲突）
                if (state.Status == DeviceInfoRequestStatus.WaitingResponse)
                {
                    var now = DateTime.Now;
                    // Both timed statuses use the same IpRefreshUdpRecencyMs window measured from
                    // SendTime on the local clock; before it elapses the status is left unchanged.
                    if ((now - state.SendTime).TotalMilliseconds >= IpRefreshUdpRecencyMs)
                    {
                        // The count rises before the online check, so a device found online still
                        // uses up one of its five allowed timeouts even though its status becomes
                        // Success.
                        state.TimeoutCount++;
                        // 超时后检查设备当前状态：若 ARP 搜索包已确认设备在线（Online 或 AuthenticationSuccess），
                        // 说明设备确实在线，设备信息请求超时仅是偶发丢包，不应标记为 IP 冲突
                        if (_treeDeviceDic.TryGetValue(sn, out var deviceCheck) &&
                            (deviceCheck.DeviceModel.Status == DeviceStatus.Online ||
                             deviceCheck.DeviceModel.Status == DeviceStatus.AuthenticationSuccess))
                        {
                            // Success takes the request out of every timed branch, so later calls
                            // do nothing for it.
                            state.Status = DeviceInfoRequestStatus.Success;
                            NLogHelper.LogInfo(LogModuleType.Bll, $"设备 {sn} 设备信息请求超时但已在线，不标记为冲突，当前超时次数: {state.TimeoutCount}/5");
                        }
                        else if (state.TimeoutCount >= 5)
                        {
                            // Example: a fourth earlier timeout left TimeoutCount at 4, this one
                            // makes it 5, and with the device not online the request fails and the
                            // device is reported as IPConflict.
                            state.Status = DeviceInfoRequestStatus.Failed;
                            NLogHelper.LogWarn(LogModuleType.Bll, $"设备 {sn} 设备信息请求超时达到5次且不在线，标记为IPConflict");
                            if (_treeDeviceDic.ContainsKey(sn))
                            {
                                // The IPConflict status is pushed only for SNs already present in
                                // _treeDeviceDic.
                                DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.IPConflict), true);
                            }
                        }
                        else
                        {
                            // 未达到超时上限，标记为失败状态，允许重试搜索包和设备信息请求
                            state.Status = DeviceInfoRequestStatus.Failed;
                            NLogHelper.LogWarn(LogModuleType.Bll, $"设备 {sn} 设备信息请求超时（{state.TimeoutCount}/5），标记为失败状态允许重试");
                        }
                        return;
                    }
                }
                else if (state.Status == DeviceInfoRequestStatus.SettingNetworkInfo)
                {
                    // TryBeginNetworkInfoSetting sets SettingNetworkInfo without caching a
                    // payload, destination IP or MAC, so until all three exist there is nothing to
                    // resend and no retry is consumed.
                    if (state.LastNetworkInfoPayload == null || state.LastNetworkInfoDstIp == null || state.LastNetworkInfoMacAddress == null)
                    {
                        NLogHelper.LogDebug(LogModuleType.Bll, $"设备 {sn} 网络设置流程尚未发送第三包（上下文未就绪），跳过第三包超时检查");
                        return;
                    }

                    var now = DateTime.Now;
                    var elapsedMs = (now - state.SendTime).TotalMilliseconds;
                    if (elapsedMs >= IpRefreshUdpRecencyMs)
                    {
                        // The counter rises before the limit test: timeouts 1 to 5 resend, while
                        // the sixth (count 6) fails the limit and gives up; a resend that cannot
                        // find the capture device also gives up at once.
                        state.NetworkInfoRetryCount++;
                        if (state.NetworkInfoRetryCount <= 5 &&
                            TryResendNetworkInfoArpRequest(sn, state))
                        {
                            state.Status = DeviceInfoRequestStatus.SettingNetworkInfo;
                            // Restarting SendTime makes the next timeout count from this resend
                            // rather than from the first send.
                            state.SendTime = DateTime.Now;
                            NLogHelper.LogWarn(LogModuleType.Bll,
                                $"设备 {sn} 网络设置超时（{elapsedMs}ms），执行第三包重试（{state.NetworkInfoRetryCount}/5）");
                        }
                        else
                        {
                            NLogHelper.LogWarn(LogModuleType.Bll,
                                $"设备 {sn} 第三包超时后无法继续重试: retry={state.NetworkInfoRetryCount}/5, hasPayload={state.LastNetworkInfoPayload != null}, hasDstIp={state.LastNetworkInfoDstIp != null}, hasDstMac={state.LastNetworkInfoMacAddress != null}");
                            // The count is copied before ClearNetworkInfoRetryContext zeroes it so
                            // the final log can still report it.
                            var finalRetryCount = state.NetworkInfoRetryCount;
                            state.Status = DeviceInfoRequestStatus.Failed;
                            // The pending allocation and the resend context are both dropped, so a
                            // new attempt has to go through TryBeginNetworkInfoSetting again.
                            ClearPendingIpAllocation(sn);
                            ClearNetworkInfoRetryContext(state);
                            NLogHelper.LogWarn(LogModuleType.Bll,
                                $"设备 {sn} 网络设置超时且重试结束（{finalRetryCount}/5），标记为失败状态（不回收已分配IP）");

                            if (_treeDeviceDic.ContainsKey(sn))
                            {
                                DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.IPConflict), true);
                            }
                        }
                        return;
                    }
                }
                else if (state.Status == DeviceInfoRequestStatus.QueuedForProcessing)
                {
                    // 【机器人按顺序通信】QueuedForProcessing 状态不进行超时检测
                    // 原因：QueuedForProcessing 表示设备信息回包已收到并已入队处理
                    // 此时设备信息已在队列中等待处理，不应再检测超时
                    // 只有 WaitingResponse 状态（已发送请求但未收到回包）才会触发超时
                    return;
                }
                else if (state.Status == DeviceInfoRequestStatus.QueuedForNetworkProcessing)
                {
                    // 【机器人按顺序通信】QueuedForNetworkProcessing 状态不进行超时检测
                    // 原因：QueuedForNetworkProcessing 表示第三包回包已收到并已入队处理
                    // 此时网络配置已在队列中等待处理，不应再检测超时
                    // 只有 SettingNetworkInfo 状态（已发送第三包但未收到回包）才会触发超时
                    return;
                }
            }
        }

        /// <summary>
        /// 尝试进入网络设置流程，已有网络设置进行中时返回false
        /// </summary>
        private bool TryBeginNetworkInfoSetting(string sn)
        {
            // GetOrAdd creates the state on first use, and locking the state object means two
            // concurrent begins for one SN cannot both pass the in-flight check.
            var state = _deviceInfoRequestStates.GetOrAdd(sn, _ => new DeviceInfoRequestState());
            lock (state)
            {
                if (IsNetworkSettingInFlight(state.Status))
                {
                    return false;
                }

                state.Status = DeviceInfoRequestStatus.SettingNetworkInfo;
                state.SendTime = DateTime.Now;
                // Zeroing the retry count gives each new setting flow its own five resends, and
                // SendTime becomes the timeout baseline.
                state.NetworkInfoRetryCount = 0;
                return true;
            }
        }

        /// <summary>
        /// 网络设置（第三包）是否正在进行中
        /// </summary>
        private static bool IsNetworkSettingInFlight(DeviceInfoRequestStatus status)
        {
            // QueuedForNetworkProcessing counts as in flight because the third-packet reply has
            // arrived but has not been handled yet.
            return status == DeviceInfoRequestStatus.SettingNetworkInfo ||
                   status == DeviceInfoRequestStatus.QueuedForNetworkProcessing;
        }

        /// <summary>
        /// 使用缓存的重试上下文重发第三包
        /// </summary>
        private bool TryResendNetworkInfoArpRequest(string sn, DeviceInfoRequestState state)
        {
            // The same three-field check as the timeout path, repeated because this method can be
            // reached with a cleared context.
            if (state.LastNetworkInfoPayload == null || state.LastNetworkInfoDstIp == null || state.LastNetworkInfoMacAddress == null)
            {
                NLogHelper.LogWarn(LogModuleType.Bll, $"设备 {sn} 缺少第三包重试上下文，无法重发");
                return false;
            }

            // The capture device comes from the mapping refreshed by SetDeviceSerchResponse on
            // each processed search packet; without it the caller gives up retrying.
            if (!_snToLiveDeviceMapping.TryGetValue(sn, out var liveDevice))
            {
                NLogHelper.LogWarn(LogModuleType.Bll, $"设备 {sn} 找不到网卡实例，无法重发第三包");
                return false;
            }

            // The cached payload goes through CloneDeviceNetworksInfo before logging and sending,
            // and the cached fields stay in state for the next retry.
            var payload = CloneDeviceNetworksInfo(state.LastNetworkInfoPayload);
            NLogHelper.LogWarn(LogModuleType.Bll,
                $"设备 {sn} 重发第三包: retry={state.NetworkInfoRetryCount}/5, dstIp={state.LastNetworkInfoDstIp}, dstMac={state.LastNetworkInfoMacAddress}, {BuildNetworkInfoLogSummary(payload)}");
            SendNetworkInfoArpRequest(liveDevice, state.LastNetworkInfoDstIp, state.LastNetworkInfoMacAddress, payload, sn);
            return true;
        }

        /// <summary>
        /// 生成第三包网络配置的日志摘要
        /// </summary>
        private static string BuildNetworkInfoLogSummary(DeviceNetworksInfo payload)
        {
            // A null payload, a null list and an empty list all give the same summary, and only
            // the first network entry is ever described.
            if (payload?.Networks == null || payload.Networks.Count == 0)
            {
                return "network=none";
            }

            var network = payload.Networks[0];
            return $"network[index={network.Index},dhcp={network.Dhcp},ip={network.Ip},mask={network.SubnetMask},gateway={network.Gateway},modified={network.IsNetworkModified}]";
        }

        /// <summary>
        /// 第三包超时前的重试上下文清理
        /// </summary>
        private static void ClearNetworkInfoRetryContext(DeviceInfoRequestState state)
        {
            // Once the fields are null, the SettingNetworkInfo branch skips timeout checks until a
            // new context is stored.
            state.NetworkInfoRetryCount = 0;
            state.LastNetworkInfoDstIp = null;
            state.LastNetworkInfoMacAddress = null;
            state.LastNetworkInfoPayload = null;
        }
        
        /// <summary>
        /// 【机器人按顺序通信】标记设备信息请求已入队等待处理
        /// 
        /// 机器人按顺序通信设计：
        /// QueuedForProcessing 状态表示设备信息回包已收到并已入队，等待处理队列处理
        /// 此时不应进行超时检测，因为设备信息已经在队列中等待处理
        /// 
        /// 这是一个关键的状态分离，确保机器人按顺序通信时，
        /// 已收到的设备信息回包不会因为超时检测而导致设备异常。
        /// </summary>
        private void MarkDeviceInfoQueuedForProcessing(string sn, string senderMac, string senderIP)
        {
            // A blank SN or an SN without state is ignored, and no state is created.
            if (string.IsNullOrWhiteSpace(sn) || !_deviceInfoRequestStates.TryGetValue(sn, out var state))
            {
                return;
            }

            // Only WaitingResponse moves on; a reply that arrives after the request already became
            // Failed or Success leaves the status as it is.
            if (state.Status == DeviceInfoRequestStatus.WaitingResponse)
            {
                state.Status = DeviceInfoRequestStatus.QueuedForProcessing;
                NLogHelper.LogDebug(LogModuleType.Bll, $"设备 {sn} 收到设备信息回包并已入队处理，状态切换为QueuedForProcessing, senderMac={senderMac}, senderIP={senderIP}");
            }
        }
        
        /// <summary>
        /// 【机器人按顺序通信】标记第三包配置项响应已入队等待处理
        /// 
        /// 机器人按顺序通信设计：
        /// QueuedForNetworkProcessing 状态表示第三包回包已收到并已入队，等待处理队列处理
        /// 此时不应进行超时检测，因为网络配置已经在队列中等待处理
        /// 
        /// 这是一个关键的状态分离，确保机器人按顺序通信时，
        /// 已收到的第三包回包不会因为超时检测而导致设备异常。
        /// </summary>
        private void MarkSetNetworkQueuedForProcessing(string sn, string senderMac, string senderIP)
        {
            if (string.IsNullOrWhiteSpace(sn) || !_deviceInfoRequestStates.TryGetValue(sn, out var state))
            {
                return;
            }

            // Only SettingNetworkInfo moves on, so a third-packet reply that arrives after the
            // retries gave up does not revive the flow.
            if (state.Status == DeviceInfoRequestStatus.SettingNetworkInfo)
            {
                state.Status = DeviceInfoRequestStatus.QueuedForNetworkProcessing;
                NLogHelper.LogDebug(LogModuleType.Bll, $"设备 {sn} 收到第三包回包并已入队处理，状态切换为QueuedForNetworkProcessing, senderMac={senderMac}, senderIP={senderIP}");
            }
        }

        /// <summary>
        /// 创建设备搜索包快照（解析阶段数据，用于队列传递）
        /// </summary>
        private static DeviceSearchPacketSnapshot CreateDeviceSearchSnapshot(
            string senderMac, string senderIP,
            Brireria.Bll.Model.ArpData.NovaFrame novaFrame, ILiveDevice liveDevice, ArpPacket arpPacket,
            string preResolvedSn)
        {
            // The snapshot carries the parse-stage values so a queued task can run later with
            // exactly this packet's data.
            return new DeviceSearchPacketSnapshot
            {
                SenderMac = senderMac,
                SenderIP = senderIP,
                NovaFrame = novaFrame,
                LiveDevice = liveDevice,
                ArpPacket = arpPacket,
                PreResolvedSn = preResolvedSn
            };
        }

        /// <summary>
        /// 入队设备搜索响应任务
        /// </summary>
        private void EnqueueDeviceSearchResponse(
            string senderMac, string senderIP,
            Brireria.Bll.Model.ArpData.NovaFrame novaFrame, ILiveDevice liveDevice, ArpPacket arpPacket,
            string deviceSearchSn)
        {
            // Without an SN no coalesce state can be keyed, so each packet becomes its own task
            // with the default skipFirstPacketDiscard of false.
            if (string.IsNullOrWhiteSpace(deviceSearchSn))
            {
                // SN 无法解析: 每个搜索包独立入队
                NLogHelper.LogDebug(LogModuleType.Bll, $"[Perf][OnPacketArrival] 入队DeviceSearch处理（无SN无法合并），senderMac={senderMac}, senderIP={senderIP}");
                _taskSerachProcessor.Enqueue(() => SetDeviceSerchResponse(senderMac, senderIP, novaFrame, liveDevice, arpPacket, deviceSearchSn), TaskPriority.Medium);
                return;
            }

            var snapshot = CreateDeviceSearchSnapshot(senderMac, senderIP, novaFrame, liveDevice, arpPacket, deviceSearchSn);
            // One coalesce state per SN, shared by every packet and task for that device.
            var coalesceState = _deviceSearchCoalesceBySn.GetOrAdd(deviceSearchSn, _ => new DeviceSearchCoalesceState());

            // Read before taking the lock; once the SN is marked, the first-packet phase for it is
            // over.
            var isFirstArpPacketDiscarded = _firstArpPacketDiscarded.ContainsKey(deviceSearchSn);
            lock (coalesceState.Sync)
            {
                if (!isFirstArpPacketDiscarded)
                {
                    // 首包/预扫描阶段必须继续按“每个 ARP 包独立任务”入队。
                    // 这些任务在 SetDeviceSerchResponse 中只会被首包丢弃逻辑消费，
                    // 如果在这里过早合并到同一个 SN 任务里，真实有效的搜索包会被误吞。
                    if (!coalesceState.FirstTaskQueued && !coalesceState.FirstTaskRunning)
                    {
                        // Example: packets A, B and C arrive for a new SN. A becomes the first
                        // task; B finds no processable task and enqueues one; C arrives while that
                        // task is still queued and replaces B's snapshot, so only A and C are
                        // handled.
                        coalesceState.FirstTaskQueued = true;
                        _taskSerachProcessor.Enqueue(
                            () => RunFirstDeviceSearchTask(deviceSearchSn, snapshot),
                            TaskPriority.Medium);
                        return;
                    }

                    if (TryCoalescePendingDeviceSearch(coalesceState, deviceSearchSn, snapshot))
                    {
                        return;
                    }

                    EnqueueProcessableDeviceSearchTask(coalesceState, deviceSearchSn, snapshot);
                    return;
                }

                // After the first packet has been marked, the same merging applies: at most one
                // processable task waits per SN, plus possibly one already running.
                if (TryCoalescePendingDeviceSearch(coalesceState, deviceSearchSn, snapshot))
                {
                    return;
                }

                EnqueueProcessableDeviceSearchTask(coalesceState, deviceSearchSn, snapshot);
            }
        }

        /// <summary>
        /// 尝试直接合并到仍处于队列中等待执行的后续搜索包任务。
        /// 这样可以避免同一台设备连续收到多包 ARP 搜索响应后，在 devicemanage 队列里堆出多个相同任务。
        /// </summary>
        private static bool TryCoalescePendingDeviceSearch(
            DeviceSearchCoalesceState coalesceState,
            string deviceSearchSn,
            DeviceSearchPacketSnapshot snapshot)
        {
            // Once the queued task has started it has already taken its snapshot, so a new packet
            // must enqueue a fresh task instead of writing into a consumed slot.
            if (!coalesceState.ProcessableTaskQueued || coalesceState.ProcessableTaskRunning)
            {
                return false;
            }

            // Overwriting keeps only the newest packet, and an earlier unprocessed snapshot is
            // dropped.
            coalesceState.ProcessableSnapshot = snapshot;
            return true;
        }

        /// <summary>
        /// Both callers hold coalesceState.Sync; the snapshot and flag are set before enqueueing so
        /// packets arriving next merge into this task.
        /// </summary>
        private void EnqueueProcessableDeviceSearchTask(
            DeviceSearchCoalesceState coalesceState,
            string deviceSearchSn,
            DeviceSearchPacketSnapshot snapshot)
        {
            coalesceState.ProcessableSnapshot = snapshot;
            coalesceState.ProcessableTaskQueued = true;

            _taskSerachProcessor.Enqueue(
                () => RunProcessableDeviceSearchTask(deviceSearchSn),
                TaskPriority.Medium);
        }

        /// <summary>
        /// Moving the first task from queued to running under the lock keeps processable tasks
        /// waiting, and the finally block clears running and wakes waiters even when processing
        /// throws.
        /// </summary>
        private async Task RunFirstDeviceSearchTask(string sn, DeviceSearchPacketSnapshot snapshot)
        {
            var coalesceState = _deviceSearchCoalesceBySn.GetOrAdd(sn, _ => new DeviceSearchCoalesceState());

            lock (coalesceState.Sync)
            {
                coalesceState.FirstTaskQueued = false;
                coalesceState.FirstTaskRunning = true;
            }

            try
            {
                // With discard not skipped, this packet is the one expected to be recorded in
                // _firstArpPacketDiscarded and dropped, unless the SN is already marked.
                await SetDeviceSerchResponse(snapshot.SenderMac, snapshot.SenderIP, snapshot.NovaFrame, snapshot.LiveDevice, snapshot.ArpPacket, snapshot.PreResolvedSn,
                    skipFirstPacketDiscard: false);
            }
            finally
            {
                lock (coalesceState.Sync)
                {
                    coalesceState.FirstTaskRunning = false;
                    Monitor.PulseAll(coalesceState.Sync);
                }
            }
        }

        private async Task RunProcessableDeviceSearchTask(string sn)
        {
            var coalesceState = _deviceSearchCoalesceBySn.GetOrAdd(sn, _ => new DeviceSearchCoalesceState());
            bool shouldIgnoreInitialFirstPackets;
            DeviceSearchPacketSnapshot snapshotToProcess;

            lock (coalesceState.Sync)
            {
                // Marking happens in a dictionary and does not pulse the monitor, so timed 200 ms
                // waits recheck the condition; each wait blocks the running thread while it lasts.
                while (!_firstArpPacketDiscarded.ContainsKey(sn) &&
                       (coalesceState.FirstTaskQueued || coalesceState.FirstTaskRunning))
                {
                    Monitor.Wait(coalesceState.Sync, TimeSpan.FromMilliseconds(200));
                }

                // If the SN is marked by now, this packet is processed. If the wait ended without
                // a mark, for example because the first packet was not NodeType 9, discard stays
                // enabled and this packet becomes the dropped first one.
                shouldIgnoreInitialFirstPackets = _firstArpPacketDiscarded.ContainsKey(sn);
                coalesceState.ProcessableTaskRunning = true;
                // Clearing queued and taking the snapshot under one lock means a later packet
                // enqueues a new task instead of overwriting a snapshot already taken.
                coalesceState.ProcessableTaskQueued = false;
                snapshotToProcess = coalesceState.ProcessableSnapshot;
                coalesceState.ProcessableSnapshot = null;
            }

            try
            {
                // A null snapshot ends the task early, and the finally block still clears running.
                if (snapshotToProcess == null)
                    return;

                await SetDeviceSerchResponse(
                    snapshotToProcess.SenderMac,
                    snapshotToProcess.SenderIP,
                    snapshotToProcess.NovaFrame,
                    snapshotToProcess.LiveDevice,
                    snapshotToProcess.ArpPacket,
                    snapshotToProcess.PreResolvedSn,
                    skipFirstPacketDiscard: shouldIgnoreInitialFirstPackets);
            }
            finally
            {
                lock (coalesceState.Sync)
                {
                    coalesceState.ProcessableTaskRunning = false;
                    Monitor.PulseAll(coalesceState.Sync);
                }
            }
        }

        private async Task SetDeviceSerchResponse(
            string senderMac,
            string senderIP,
            Brireria.Bll.Model.ArpData.NovaFrame novaFrame,
            ILiveDevice liveDevice,
            ArpPacket arpPacket,
            string preResolvedSn = null,
            bool skipFirstPacketDiscard = false)
        {
            // The traceId links the start and end log lines; the end line is written in finally,
            // even on early return or exception.
            var traceId = CreatePerfTraceId("DeviceSearch", senderMac, senderIP);
            NLogHelper.LogInfo(LogModuleType.Bll, $"[Perf][DeviceSearch] 开始处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}");
            try
            {
                NLogHelper.LogInfo(LogModuleType.Bll, "接收到Arp搜索包mac:" + senderMac + ",ip:" + senderIP);
                var rspSearch = novaFrame.Body.TlvData.GetUserData<DeviceSearchResponseData>();
                if (rspSearch != null)
                {
                    // Only NodeType 9 with a non-blank SN goes on; other responses, and a null
                    // decode, return without marking the SN.
                    if (rspSearch.NodeType != 9 || string.IsNullOrWhiteSpace(rspSearch.SN))
                    {
                        return;
                    }

                    // 【首包丢弃】每个设备SN的第一个ARP搜索包仅做标记后丢弃
                    // 1. 设备离线重连时，可能会连续返回多包
                    // 2. 首包丢弃并标记后，后续包正常进入处理流程
                    if (!skipFirstPacketDiscard && _firstArpPacketDiscarded.TryAdd(rspSearch.SN, true))
                    {
                        // TryAdd succeeds only while the SN is absent from
                        // _firstArpPacketDiscarded, so two concurrent packets for one SN cannot
                        // both be dropped here.
                        NLogHelper.LogInfo(LogModuleType.Bll, $"设备 {rspSearch.SN} 首包已丢弃，等待下一包处理, senderMac={senderMac}, senderIP={senderIP}");
                        return;
                    }

                    // 更新设备与MAC地址的映射关系
                    _snToMacMapping[rspSearch.SN] = senderMac;

                    // 存储设备的实时LiveDevice
                    _snToLiveDeviceMapping[rspSearch.SN] = liveDevice;
                    
                    // 根据设备序列号以字节的方式生成加密密码
                    var key = NovaKeyGenerator.GenerateKeyFromSn(rspSearch.SN);
                    // 按设备序列号缓存密钥，后续加密操作使用，统一存储在 MacDeviceService 中
                    if (key != null)
                    {
                        // The key is stored only when it is non-null, so a failed generation
                        // leaves any key cached earlier in place.
                        _snToKeyMapping[rspSearch.SN] = key;
                        NLogHelper.LogInfo(LogModuleType.Bll, $"为设备 {rspSearch.SN} 生成并缓存加密密钥");
                    }
                    else
                    {
                        NLogHelper.LogWarn(LogModuleType.Bll, $"无法为设备 {rspSearch.SN} 生成加密密钥");
                    }
                    
                    // The mappings are updated first so the core processing and later third-packet
                    // resends use this packet's MAC and capture device.
                    await ProcessDeviceSearchResponseCore(
                        senderMac,
                        senderIP,
                        rspSearch,
                        liveDevice,
                        arpPacket);
                }
            }
            finally
            {
                NLogHelper.LogInfo(LogModuleType.Bll, $"[Perf][DeviceSearch] 结束处理 traceId={traceId}, senderMac={senderMac}, senderIP={senderIP}");
            }
        }

        private static string ResolveDeviceSearchReportedIp(DeviceSearchResponseData rspSearch, string senderIP)
        {
            // The IP reported by the device wins over the ARP sender IP. Whichever is used is
            // trimmed, and null comes back when IsUsableDeviceIp rejects both.
            if (IsUsableDeviceIp(rspSearch.Ip))
            {
                return rspSearch.Ip.Trim();
            }

            if (IsUsableDeviceIp(senderIP))
            {
                return senderIP.Trim();
            }

            return null;
        }

        private void TryRefreshExistingDeviceIpFromSearch(
            TreeDeviceItemModel deviceInfo,
            string sn,
            string senderMac,
            string senderIP,
            DeviceSearchResponseData rspSearch)
        {
            // A zero sender IP during an IP switch can end the refresh here, before any timing or
            // comparison.
            if (ShouldIgnoreZeroIpDuringIpSwitching(sn, senderIP))
            {
                return;
            }

            // TimeOfDiscovery is compared with UTC now, and the elapsed milliseconds decide
            // whether a recently active online device skips the refresh.
            var currentTime = DateTimeOffset.UtcNow.UtcDateTime;
            var elapsedTimeSpan = currentTime.Subtract(deviceInfo.DeviceModel.TimeOfDiscovery);
            var elapsedMs = elapsedTimeSpan.TotalMilliseconds;
            if (ShouldSkipIpRefreshForActiveOnlineDevice(deviceInfo.DeviceModel.Status, elapsedMs))
            {
                return;
            }

            var reportedIp = ResolveDeviceSearchReportedIp(rspSearch, senderIP);
            if (string.IsNullOrWhiteSpace(reportedIp))
            {
                return;
            }

            var currentIp = deviceInfo.DeviceModel.IpAddress;
            // A case-insensitive match counts as unchanged, so nothing is saved and no UI
            // notification is raised.
            if (string.Equals(currentIp, reportedIp, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The old occupation is released before _macToIpMapping is overwritten with the new
            // address for this MAC.
            ReleaseOldIpOccupationIfChanged(senderMac, reportedIp, "ArpSearchResponse");
            _macToIpMapping[senderMac] = reportedIp;
            deviceInfo.DeviceModel.IpAddress = reportedIp;
            NLogHelper.LogInfo(LogModuleType.Bll,
                $"设备 {sn} ARP搜索刷新列表IP: {currentIp ?? "(null)"} -> {reportedIp}, senderMac={senderMac}");
            // The property change is raised on the UI dispatcher, and the model is then saved by
            // SN.
            TaskAsyncHelper.ToUiDispatcher(() => deviceInfo.NotifyDevicePropertiesChanged());
            DeviceManager.Instance.SaveDeviceModelBySn(sn);
        }

        /// <summary>
        /// 判断设备已存在但未获得 IP 分配时，是否允许降级重试自动 IP 分配
        /// </summary>
        private bool ShouldRetryAutoIpAllocationForIpNotSet(string sn)
        {
            // Each check returns false at the first rule that blocks the retry; only a device in
            // IPNotSet can get past this one.
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var deviceModel) || deviceModel == null)
            {
                return false;
            }

            if (deviceModel.Status != DeviceStatus.IPNotSet)
            {
                return false;
            }

            // 切换包、冲突安置包仍在执行时，不额外发起自动分配。
            if (IsDeviceInIpSwitching(sn))
            {
                return false;
            }

            // When no state exists, existingState stays null, and the cooldown check below relies
            // on that.
            if (_deviceInfoRequestStates.TryGetValue(sn, out var existingState) &&
                IsNetworkSettingInFlight(existingState.Status))
            {
                return false;
            }

            // 冷却 30s，避免 IPNotSet 重试与正常 IP 探测同时触发。
            // 使用 UTC 时间比较，避免时区偏移的干扰
            if (existingState != null && existingState.LastNetworkSettingAttemptUtc != DateTime.MinValue &&
                (DateTime.UtcNow - existingState.LastNetworkSettingAttemptUtc).TotalSeconds < 30)
            {
                // Example: a last attempt 12 s ago gives 12 < 30, so the retry is refused;
                // DateTime.MinValue means no attempt is recorded and the cooldown does not apply.
                return false;
            }

            // 本次降级场景只重试“未分配/未下发”分支：
            // 配置未写回 -> 需要下发一次 SetDeviceNetworkConfig；
            // 已下发（IsNetworkModified=true）或DHCP动态分配的都不再重试。
            if (!_snToNetworkInfoMapping.TryGetValue(sn, out var networkInfo) ||
                networkInfo.Networks == null || networkInfo.Networks.Count == 0)
            {
                // No cached network info, or an empty list, is treated as config never delivered,
                // so a retry is allowed.
                return true;
            }

            if (networkInfo.Networks.Any(network => network.IsNetworkModified))
            {
                return false;
            }

            if (networkInfo.Networks.Any(network => network.Dhcp == 1))
            {
                return false;
            }

            // Only a static configuration that was never marked as modified reaches this point and
            // allows a retry.
            return true;
        }

        private void ResetDeviceInfoRequestForIpNotSetAllocation(string sn, string scene)
        {
            if (!ShouldRetryAutoIpAllocationForIpNotSet(sn))
            {
                return;
            }

            // The state must already exist; this method never creates one.
            if (!_deviceInfoRequestStates.TryGetValue(sn, out var state))
            {
                return;
            }

            lock (state)
            {
                // Checked again inside the lock because a concurrent TryBeginNetworkInfoSetting
                // may have started after the unlocked check above.
                if (IsNetworkSettingInFlight(state.Status))
                {
                    return;
                }

                var previousStatus = state.Status;
                // Resetting to NotSent takes the request out of its earlier status;
                // LastNetworkSettingAttemptUtc is not touched here.
                state.Status = DeviceInfoRequestStatus.NotSent;
                NLogHelper.LogInfo(LogModuleType.Bll, $"IPNotSet自动分配: 重置设备信息请求状态 sn={sn}, scene={scene}, status {previousStatus}->{state.Status}");
            }
        }
    }
}
