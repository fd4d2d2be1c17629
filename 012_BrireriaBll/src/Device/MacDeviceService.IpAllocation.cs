/*
 * Allocates an IPv4 address for a device on the subnet of the host network card named by a MAC. It
 * first tries to reuse the IP mapped to the device MAC, and otherwise scans the card's subnet from
 * a per-stripe cursor. Callers on the same card share an array of SemaphoreSlim stripes, picked by
 * SN and device MAC. Each IP also has its own monitor guarding its entry in _ipOccupationInfos.
 * The stripe is held only while shared state is read or changed, never across a ping. Every
 * failure path, including a caught exception, returns null.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net;
using System.Collections.Concurrent;
using System.Threading;
using Newtonsoft.Json;
using Brireria.Base.Log;
using brireria.Core.Device;

namespace Brireria.Bll.Device
{
    public partial class MacDeviceService
    {
        /// <summary>
        /// 获取可用的IP地址
        /// </summary>
        /// <param name="networkCardMac">网卡MAC地址</param>
        /// <param name="deviceMac">设备MAC地址</param>
        /// <param name="sn">设备SN</param>
        /// <returns>可用的IP地址</returns>
        /// <remarks>
        /// 重要说明：
        /// 1. 网段扫描出的候选IP必须先经过PING测试(1000ms超时)，PING成功(IP已被占用)则跳过该IP，PING失败(IP可用)则分配
        /// 2. 如果设备MAC之前获取过IP，先PING该历史IP，PING成功则直接复用，否则重新获取新IP
        /// 3. 无论哪种情况，都必须确保"先PING验证，后分配IP"的原则，不可直接分配
        /// 4. 本方法包含完整的设备MAC地址记录和检查机制，确保同一设备获取相同IP
        /// </remarks>
        private async Task<string> GetAvailableIPAddress(string networkCardMac, string deviceMac, string sn)
        {
            // The trace id joins the SN, a millisecond UTC stamp and the first 6 hex digits of a
            // new GUID, so log lines from concurrent calls for the same SN can be told apart.
            string allocationTraceId = $"IPAlloc-{sn}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
            DateTime requestStartUtc = DateTime.UtcNow;
            // The normalized card MAC keys both the stripe-lock array and the stripe-cursor array,
            // so every allocation on one card shares those structures whatever MAC spelling the
            // caller used.
            string lockKey = NormalizeMacAddress(networkCardMac);
            // The stripe index picks which semaphore and which scan cursor this request uses.
            // Requests that land on different stripes of the same card scan and reserve in
            // parallel; the per-IP monitor below is what keeps them from taking the same address.
            int stripe = ComputeAllocationStripeIndex(sn, deviceMac);
            SemaphoreSlim[] stripeLocks = GetOrCreateStripeLocks(lockKey);
            SemaphoreSlim stripeLock = stripeLocks[stripe];
            NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][TraceStart] 开始获取可用IP地址 - traceId={allocationTraceId}, startUtc={requestStartUtc:O}, stripe={stripe}/{NetworkIpAllocationStripeCount}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
            try
            {
                // 将网卡MAC字符串转换为PhysicalAddress对象
                PhysicalAddress networkCardPhysicalAddress = PhysicalAddress.Parse(networkCardMac.Replace("-", "").Replace(":", ""));

                // 首先检查设备MAC是否有历史分配的IP
                string historicalIP;
                // Reuse path: an empty mapped value is treated the same as no mapping and falls
                // straight through to the subnet scan.
                if (_macToIpMapping.TryGetValue(deviceMac, out historicalIP) && !string.IsNullOrEmpty(historicalIP))
                {
                    // 检查历史IP是否在当前网络范围内
                    bool isInRange = IsInCurrentNetworkRange(historicalIP, networkCardPhysicalAddress);
                    // A mapped IP outside the card's current range, or one shared by several
                    // active devices, is not reused, and the code moves on to scanning.
                    if (isInRange)
                    {
                        if (DeviceManager.Instance.IsIpSharedByMultipleActiveDevices(historicalIP))
                        {
                            NLogHelper.LogInfo(LogModuleType.PollingTest, "同IP多设备冲突，跳过历史IP复用: " + historicalIP + ", SN: " + sn);
                        }
                        else
                        {
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][PingPhase][Historical][Start] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {historicalIP}");
                        // 先验证历史IP是否连通
                        bool isReachable = await PingIPAddress(historicalIP, 1000);
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][PingPhase][Historical][End] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {historicalIP}, reachable={isReachable}");
                        // Here a ping reply counts in favour of reuse, unlike in the scan below
                        // where a reply rejects the candidate. A silent historical IP is not
                        // reused, and the scan starts instead.
                        if (isReachable)
                        {
                            // PING成功，历史IP连通，尝试直接复用
                            NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Historical][WaitStart] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                            // The stripe is taken only after the 1000 ms ping, so other requests
                            // on this stripe are not blocked while it waits.
                            await stripeLock.WaitAsync();
                            NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Historical][WaitEnd] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                            try
                            {
                                // The per-IP monitor, taken inside the stripe lock, is the same
                                // object the scan and rollback use for this address. This
                                // serializes ownership checks and writes to its entry even against
                                // requests on other stripes.
                                object ipMutationLock = GetIpOccupationMutationLock(historicalIP);
                                lock (ipMutationLock)
                                {
                                    IpOccupationInfo historicalIpInfo;
                                    // Reuse is refused only when a non-blank owner SN different
                                    // from this one (compared case-insensitively) is recorded. A
                                    // missing entry, a blank owner or the same SN all allow reuse.
                                    if (_ipOccupationInfos.TryGetValue(historicalIP, out historicalIpInfo) &&
                                        !string.IsNullOrWhiteSpace(historicalIpInfo.OwnerSn) &&
                                        !string.Equals(historicalIpInfo.OwnerSn, sn, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Leaving the lock block here falls through to the full
                                        // subnet scan. The same device may therefore still get a
                                        // new address even though its old one answered ping.
                                        NLogHelper.LogWarn(LogModuleType.PollingTest, $"历史IP {historicalIP} 已由设备 {historicalIpInfo.OwnerSn} 占用，设备 {sn} 不复用");
                                        // 不return，继续走后续扫描逻辑，避免跨设备冲用历史IP
                                    }
                                    else
                                    {
                                        // Reuse writes status 2 directly, the confirmed-occupied
                                        // state, rather than the tentative status 1 used for scan
                                        // candidates, because no further ping is needed.
                                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"设备 MAC {deviceMac} 历史分配IP {historicalIP} 连通，直接复用");
                                        // 直接复用：立即标记为已占用，与候选路径保持一致的冲突保护
                                        _ipOccupationInfos[historicalIP] = new IpOccupationInfo { Status = 2, OwnerSn = sn };
                                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][TraceSuccess] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, successIp={historicalIP}, mode=HistoricalReuse, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                                        return historicalIP;
                                    }
                                }
                            }
                            finally
                            {
                                // The finally releases the stripe on both the return above and the
                                // fall-through, so each WaitAsync is matched by exactly one
                                // Release.
                                stripeLock.Release();
                            }
                        }
                        }
                    }
                }

                // 获取网卡的IP地址
                var ipAddress = GetDeviceIPAddress(networkCardPhysicalAddress);
                // Card IP, subnet mask and gateway are looked up by the parsed physical address. A
                // missing IP or mask ends the call with null before any lock is taken.
                if (ipAddress == null)
                {
                    NLogHelper.LogWarn(LogModuleType.PollingTest, "无法获取网卡MAC地址 " + networkCardMac + " 的IP地址");
                    return null;
                }

                NLogHelper.LogInfo(LogModuleType.PollingTest, $"网卡MAC地址 {networkCardMac} 对应的IP地址: {ipAddress}");

                // 获取子网掩码
                var subnetMask = GetDeviceSubnetMask(networkCardPhysicalAddress);
                if (subnetMask == null)
                {
                    NLogHelper.LogWarn(LogModuleType.PollingTest, "无法获取网卡MAC地址 " + networkCardMac + " 的子网掩码");
                    return null;
                }

                NLogHelper.LogInfo(LogModuleType.PollingTest, $"网卡MAC地址 {networkCardMac} 的子网掩码: {subnetMask}");

                // 获取网关IP地址（用于排除）
                var gatewayIP = GetGatewayIPAddress(networkCardPhysicalAddress);
                // The gateway is optional. When none is found, gatewayIPString stays null and the
                // gateway exclusion in the scan is simply never triggered.
                string gatewayIPString = gatewayIP?.ToString();
                if (gatewayIPString != null)
                {
                    NLogHelper.LogInfo(LogModuleType.PollingTest, $"网卡MAC地址 {networkCardMac} 的网关地址: {gatewayIPString}，将在分配时排除");
                }

                // 计算子网中所有可用的IP地址（根据子网掩码范围）
                List<IPAddress> availableIPsInSubnet = CalculateAllAvailableIPsInSubnet(ipAddress, subnetMask);

                int totalIpCount = availableIPsInSubnet.Count;
                // An empty subnet list returns null here. This check also keeps the modulo by
                // totalIpCount below from dividing by zero.
                if (totalIpCount == 0)
                {
                    NLogHelper.LogWarn(LogModuleType.PollingTest, $"网段中可用IP列表为空，无法分配");
                    return null;
                }

                // The cursor remembers where the last successful scan on this stripe stopped, so
                // consecutive allocations spread through the subnet instead of retesting the same
                // low addresses.
                int[] stripeCursors = GetOrCreateStripeCursors(lockKey);
                int startIndex = stripeCursors[stripe];
                // A stored cursor can be out of range if the subnet list is now shorter than when
                // it was saved; it is then reset to the first address.
                if (startIndex < 0 || startIndex >= totalIpCount)
                {
                    startIndex = 0;
                }
                NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][ScanPhase][Start] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, totalIpCount={totalIpCount}, startCursor={startIndex}");
                // scanOffset counts how many positions from startIndex have been examined and
                // survives across rounds. A candidate rejected by ping is therefore never retried
                // in this call, and the loop ends after at most totalIpCount positions.
                int scanOffset = 0;
                int scanRound = 0;

                while (scanOffset < totalIpCount)
                {
                    scanRound++;
                    string candidateIPString = null;
                    int candidateIndex = -1;
                    NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Candidate][WaitStart] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, round={scanRound}, scanOffset={scanOffset}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                    // Each round holds the stripe only for the in-memory scan and the reservation,
                    // then releases it before pinging the chosen candidate.
                    await stripeLock.WaitAsync();
                    NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Candidate][WaitEnd] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, round={scanRound}, scanOffset={scanOffset}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                    try
                    {
                        for (; scanOffset < totalIpCount; scanOffset++)
                        {
                            // Positions wrap around the list. For example, with 254 addresses,
                            // startIndex 250 and scanOffset 5, the index is 255 % 254 = 1.
                            int currentIndex = (startIndex + scanOffset) % totalIpCount;
                            string currentIP = availableIPsInSubnet[currentIndex].ToString();
                            // Skip checks run in a fixed order: observed ARP sender, gateway, IP
                            // shared by several active devices, IP used by another active device,
                            // hot-occupied cache, then the recorded occupation entry. Any hit
                            // moves on to the next position.
                            NLogHelper.LogInfo(LogModuleType.PollingTest, "检查IP: " + currentIP);

                            // 【关键优化】第一步：快速检查ARP发送方IP，直接跳过（最优先）
                            if (_observedArpSenderIps.ContainsKey(currentIP))
                            {
                                NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + currentIP + " 已在ARP发送方列表中，跳过分配");
                                continue;
                            }

                            // 第二步：排除网关IP地址（不应该分配给设备）
                            if (gatewayIPString != null && currentIP == gatewayIPString)
                            {
                                NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + currentIP + " 是网关地址，跳过");
                                continue;
                            }

                            if (DeviceManager.Instance.IsIpSharedByMultipleActiveDevices(currentIP))
                            {
                                NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + currentIP + " 处于列表同IP冲突，跳过分配");
                                continue;
                            }

                            if (DeviceManager.Instance.IsIpUsedByOtherActiveDevice(sn, currentIP))
                            {
                                NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + currentIP + " 已被列表内其他设备占用，跳过分配");
                                continue;
                            }

                            long hotCacheRemainMs;
                            // The hot cache holds addresses that recently answered ping on this
                            // card. Skipping them avoids another 1000 ms ping for an address
                            // already known to be in use.
                            if (TryGetHotOccupiedIpCache(lockKey, currentIP, out hotCacheRemainMs))
                            {
                                NLogHelper.LogInfo(LogModuleType.PollingTest, $"IP {currentIP} 命中热点占用缓存（剩余约 {hotCacheRemainMs}ms），跳过分配");
                                continue;
                            }

                            // A continue inside this lock block leaves the monitor, so each IP's
                            // monitor is held only while that one address is checked and possibly
                            // reserved.
                            object ipMutationLock = GetIpOccupationMutationLock(currentIP);
                            lock (ipMutationLock)
                            {
                                IpOccupationInfo currentIpInfo;
                                if (_ipOccupationInfos.TryGetValue(currentIP, out currentIpInfo))
                                {
                                    // An entry owned by a different non-blank SN is skipped
                                    // whatever its status. An entry with this SN or a blank owner
                                    // is still skipped when its status is 1 or 2.
                                    if (!string.IsNullOrWhiteSpace(currentIpInfo.OwnerSn) &&
                                        !string.Equals(currentIpInfo.OwnerSn, sn, StringComparison.OrdinalIgnoreCase))
                                    {
                                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"IP {currentIP} 当前由设备 {currentIpInfo.OwnerSn} 占用，跳过分配给设备 {sn}");
                                        continue;
                                    }

                                    // 暂时占用或已确认占用，跳过该IP
                                    if (currentIpInfo.Status == 1 || currentIpInfo.Status == 2)
                                    {
                                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"IP {currentIP} 已被占用 (状态: {currentIpInfo.Status})，继续检查下一个IP");
                                        continue;
                                    }
                                }

                                // 原子化标记为暂时占用状态，防止并发竞争
                                _ipOccupationInfos[currentIP] = new IpOccupationInfo { Status = 1, OwnerSn = sn };
                                // Reserving with status 1 under the per-IP monitor, before any
                                // ping, means a concurrent request on another stripe that reaches
                                // this address sees it as taken.
                                NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + currentIP + " 已原子标记为暂时占用，等待连通性确认");
                                candidateIndex = currentIndex;
                                candidateIPString = currentIP;
                                NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][ScanPhase][CandidateReserved] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, round={scanRound}, candidateIndex={candidateIndex}, candidateIP={currentIP}, scanOffset={scanOffset}");
                                // scanOffset is advanced by hand because break skips the for
                                // loop's own increment. Without it, the next round would land on
                                // this same position again.
                                scanOffset++;
                                break;
                            }
                        }
                    }
                    finally
                    {
                        stripeLock.Release();
                    }

                    // With no candidate, every remaining position was skipped, so the call gives
                    // up without pinging anything.
                    if (string.IsNullOrWhiteSpace(candidateIPString) || candidateIndex < 0)
                    {
                        NLogHelper.LogWarn(LogModuleType.PollingTest, "网段中所有IP地址都已被占用，无法找到可用IP");
                        return null;
                    }

                    NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][PingPhase][Candidate][Start] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, round={scanRound}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {candidateIPString}, source=ReservedCandidate");
                    // The candidate is pinged outside the stripe lock while its status-1
                    // reservation protects it. No reply is taken to mean the address is free.
                    bool candidateReachable = await PingIPAddress(candidateIPString, 1000);
                    NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][PingPhase][Candidate][End] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, round={scanRound}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {candidateIPString}, source=ReservedCandidate, reachable={candidateReachable}");
                    if (candidateReachable == false)
                    {
                        // 该IP确实可用,返回
                        if (!IsValidIPv4String(candidateIPString))
                        {
                            // An address failing IPv4 validation ends the call with null rather
                            // than continuing to scan.
                            NLogHelper.LogInfo(LogModuleType.PollingTest, "获取的地址不符合规范: " + candidateIPString);
                            return null;
                        }
                        NLogHelper.LogInfo(LogModuleType.PollingTest, "最终确定可用IP: " + candidateIPString);
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"设备MAC {deviceMac} 已获得候选分配IP {candidateIPString}（待确认）");

                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][CursorAdvance][WaitStart] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}");
                        await stripeLock.WaitAsync();
                        try
                        {
                            // On success the cursor is moved just past the chosen address,
                            // wrapping at the end. For example, picking index 253 of 254 sets the
                            // cursor to 0, so the next request on this stripe starts at the top.
                            stripeCursors[stripe] = (candidateIndex + 1) % totalIpCount;
                            int newCursor = stripeCursors[stripe];
                            NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][ScanPhase][CursorAdvance] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, oldCursor={startIndex}, newCursor={newCursor}, selectedIndex={candidateIndex}, selectedIP={candidateIPString}");
                        }
                        finally
                        {
                            stripeLock.Release();
                        }

                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][TraceSuccess] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, successIp={candidateIPString}, mode=SubnetScan, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}");
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"成功获取可用IP: {candidateIPString} (网卡MAC: {networkCardMac}, 设备MAC: {deviceMac})");
                        // The returned address is left at status 1 with this SN as owner. The scan
                        // path does not write status 2; that happens only on historical reuse.
                        return candidateIPString;
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + candidateIPString + " PING连通，不可用，回滚本次暂时占用");
                        // The address that answered is put in the hot cache first, so requests on
                        // other stripes skip it without pinging, even before the rollback below
                        // runs.
                        MarkHotOccupiedIpCache(lockKey, candidateIPString);
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][HotCache][Mark] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, ip={candidateIPString}, ttlMs={HotOccupiedIpCacheTtlMs}");
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Rollback][WaitStart] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, round={scanRound}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {candidateIPString}");
                        await stripeLock.WaitAsync();
                        NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][LockPhase][Rollback][WaitEnd] traceId={allocationTraceId}, ts={DateTime.UtcNow:O}, stripe={stripe}, round={scanRound}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, IP: {candidateIPString}");
                        try
                        {
                            object ipMutationLock = GetIpOccupationMutationLock(candidateIPString);
                            lock (ipMutationLock)
                            {
                                IpOccupationInfo rollbackIpInfo;
                                // Rollback happens only if the entry is still this request's own
                                // tentative reservation, that is status 1 with the same SN. An
                                // entry changed meanwhile to status 2 or another owner is left
                                // untouched.
                                if (_ipOccupationInfos.TryGetValue(candidateIPString, out rollbackIpInfo) &&
                                    rollbackIpInfo.Status == 1 &&
                                    string.Equals(rollbackIpInfo.OwnerSn, sn, StringComparison.OrdinalIgnoreCase))
                                {
                                    _ipOccupationInfos[candidateIPString] = new IpOccupationInfo { Status = 0, OwnerSn = string.Empty };
                                    NLogHelper.LogInfo(LogModuleType.PollingTest, "IP " + candidateIPString + " 已回滚为未占用状态");
                                }
                            }
                        }
                        finally
                        {
                            stripeLock.Release();
                        }

                        // After the rollback the outer while resumes from the saved scanOffset,
                        // starting a new locked round at the next unexamined position.
                        candidateIPString = null;
                    }
                }
                //无可用IP
                NLogHelper.LogWarn(LogModuleType.PollingTest, "网段中所有IP地址都已被占用，无法找到可用IP");
                // This point is reached only after every position has been examined, with each
                // reserved candidate answering ping.
                return null;


            }
            catch (Exception ex)
            {
                // Any exception, such as a card MAC that PhysicalAddress.Parse rejects, is logged
                // with both MACs and turned into a null result.
                NLogHelper.LogError("获取可用IP地址时发生错误: 网卡MAC=" + networkCardMac + ", 设备MAC=" + deviceMac, ex);
                return null;
            }
            finally
            {
                // The trace-end line is written on every exit, successful or not, so each traceId
                // has a matching start and end in the log.
                NLogHelper.LogInfo(LogModuleType.PollingTest, $"[GetAvailableIPAddress][TraceEnd] 结束获取可用IP地址 - traceId={allocationTraceId}, startUtc={requestStartUtc:O}, endUtc={DateTime.UtcNow:O}, 网卡MAC: {networkCardMac}, 设备MAC: {deviceMac}, SN: {sn}, lockAcquired=false");
            }
        }
    }
}
