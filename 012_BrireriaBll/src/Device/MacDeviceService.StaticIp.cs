/*
 * For a device identified by its serial number, finds the local network card the device was seen
 * on. It uses that card's IPv4 address, mask and gateway to report the usable host range, to check
 * target addresses and to send the device a static-IP configuration. Serial-number lookups go
 * through shared dictionaries for the live capture device, MAC, current IP, parsed network info,
 * pending allocations and request states, which are filled elsewhere in the class. SetStaticIpBySn
 * writes the pending-allocation record before sending. Other helpers validate IPv4 strings and
 * masks, derive broadcast addresses from local adapter masks, and keep a time-limited per-device
 * "IP switching" window.
 */
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using SharpPcap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
namespace Brireria.Bll.Device
{
    public partial class MacDeviceService
    {
        /// <summary>
        /// 根据设备SN获取其网卡所在网段的可用IP范围。
        /// 返回的 startIp 为范围内第一个(最小)可用主机IP，endIp 为最后一个(最大)可用主机IP，
        /// 可用主机IP不含网络地址与广播地址。
        /// 例如 本机IP=10.51.10.72，子网掩码=255.255.255.0，则返回 startIp=10.51.10.1, endIp=10.51.10.254，
        /// 其中本机IP自身也算在内，可用数量为 254。
        /// </summary>
        /// <param name="sn">设备序列号</param>
        /// <param name="startIp">可用IP范围的第一个主机IP（最小）</param>
        /// <param name="endIp">可用IP范围的最后一个主机IP（最大）</param>
        /// <returns>是否成功获取</returns>
        public bool TryGetAvailableIpRangeBySn(string sn, out string startIp, out string endIp)
        {
            // Both outputs are cleared first, so every early false return leaves them null.
            startIp = null;
            endIp = null;
            try
            {
                if (string.IsNullOrWhiteSpace(sn))
                {
                    return false;
                }
                // An unknown SN and a device without a MAC address are both treated as failure.
                if (!_snToLiveDeviceMapping.TryGetValue(sn, out var liveDevice) || liveDevice?.MacAddress == null)
                {
                    return false;
                }
                var ipAddress = GetDeviceIPAddress(liveDevice.MacAddress);
                var subnetMask = GetDeviceSubnetMask(liveDevice.MacAddress);
                if (ipAddress == null || subnetMask == null)
                {
                    return false;
                }
                // The start and end values are the first and last entries of the returned list, so
                // that list's order decides which address is reported as start. An empty list
                // means the subnet has no usable hosts.
                var availableIps = CalculateAllAvailableIPsInSubnet(ipAddress, subnetMask);
                if (availableIps.Count == 0)
                {
                    return false;
                }
                startIp = availableIps[0].ToString();
                endIp = availableIps[availableIps.Count - 1].ToString();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false rather than passed to the caller.
                NLogHelper.LogError($"TryGetAvailableIpRangeBySn 异常: SN={sn}", ex);
                return false;
            }
        }

        /// <summary>
        /// 校验目标IP是否位于设备(SN)所在网段的可用IP范围内(排除广播地址)。
        /// 校验结果仅作为前置校验结果返回给调用方(由调用方在无结果时继续之前流程)，
        /// 并且仅当校验结果为"可用段内IP"时，才继续执行后续动作；否则不继续。
        /// </summary>
        /// <param name="sn">目标设备(SN)</param>
        /// <param name="targetIp">目标IP</param>
        /// <returns>目标IP是否在设备所属网段的可用主机IP范围内</returns>
        public bool IsIpInAvailableHostRangeBySn(string sn, string targetIp)
        {
            // An empty SN skips the check and lets the caller continue. A missing device, MAC, IP
            // or mask below does the same. Only an invalid target, an out-of-range result or an
            // exception returns false.
            if (string.IsNullOrWhiteSpace(sn))
            {
                return true;
            }
            if (!IsValidIPv4String(targetIp))
            {
                return false;
            }
            try
            {
                if (!_snToLiveDeviceMapping.TryGetValue(sn, out var liveDevice) || liveDevice?.MacAddress == null)
                {
                    // 无法获取设备对应网卡信息时，不阻止后续正常流程（恢复到原有分配链路）
                    NLogHelper.LogWarn(LogModuleType.Api, $"IsIpInAvailableHostRangeBySn 跳过: 找不到SN为 {sn} 的 ILiveDevice 或其MAC地址");
                    return true;
                }
                var deviceIp = GetDeviceIPAddress(liveDevice.MacAddress);
                var subnetMask = GetDeviceSubnetMask(liveDevice.MacAddress);
                if (deviceIp == null || subnetMask == null)
                {
                    NLogHelper.LogWarn(LogModuleType.Api, $"IsIpInAvailableHostRangeBySn 跳过: SN={sn} 对应网卡未获取到本地IP或子网掩码");
                    return true;
                }
                // targetIp already passed IsValidIPv4String on its trimmed form, so parsing the
                // same trimmed text here yields that validated address.
                var isInRange = IsIpInSubnetAvailableHostRange(IPAddress.Parse(targetIp.Trim()), deviceIp, subnetMask);
                if (!isInRange)
                {
                    NLogHelper.LogWarn(LogModuleType.Api, $"IP {targetIp} 不在设备 {sn} 的可用IP范围内");
                }
                return isInRange;
            }
            catch (Exception ex)
            {
                // Unlike the missing-data cases above, an exception blocks the caller by returning
                // false.
                NLogHelper.LogError($"IsIpInAvailableHostRangeBySn 异常: SN={sn}, IP={targetIp}", ex);
                return false;
            }
        }

        /// <summary>
        /// 根据设备SN查询设备原始DHCP值（从已解析的设备网络信息中读取）
        /// </summary>
        /// <param name="sn">设备序列号</param>
        /// <param name="dhcp">返回设备原始DHCP值（0=静态IP, 1=DHCP）</param>
        /// <returns>是否成功获取设备DHCP值信息</returns>
        public bool TryGetDeviceOriginalDhcpBySn(string sn, out int dhcp)
        {
            dhcp = 0;
            if (string.IsNullOrWhiteSpace(sn))
            {
                return false;
            }

            // Only the first network entry is read. On false, dhcp stays 0, which is the same
            // value as static, so callers must check the return value first.
            if (!_snToNetworkInfoMapping.TryGetValue(sn, out var networkInfo) ||
                networkInfo.Networks == null ||
                networkInfo.Networks.Count == 0)
            {
                return false;
            }

            dhcp = networkInfo.Networks[0].Dhcp;
            return true;
        }

        /// <summary>
        /// 判断本地网卡是否为静态IP（根据设备SN）
        /// </summary>
        /// <param name="sn">设备序列号</param>
        /// <returns>true: 静态IP, false: DHCP IP</returns>
        public bool IsLocalPcStaticIpBySn(string sn)
        {
            if (string.IsNullOrWhiteSpace(sn))
            {
                return false;
            }

            if (!_snToLiveDeviceMapping.TryGetValue(sn, out var liveDevice) || liveDevice?.MacAddress == null)
            {
                return false;
            }

            // False here means either DHCP or that the state could not be determined.
            return IsLocalNetworkInterfaceStatic(liveDevice.MacAddress);
        }

        /// <summary>
        /// 判断本地网卡是否为静态IP
        /// </summary>
        /// <param name="macAddress">网卡MAC地址</param>
        /// <returns>true: 静态IP, false: DHCP IP</returns>
        private static bool IsLocalNetworkInterfaceStatic(PhysicalAddress macAddress)
        {
            try
            {
                // Both MAC strings are reduced to uppercase hex with dash and colon separators
                // removed. For example, "00-1A-2B-3C-4D-5E" and "001a2b3c4d5e" then compare equal.
                var macHex = macAddress.ToString().Replace("-", "").Replace(":", "").ToUpper();
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // An adapter that is not Up is skipped, so a matching but disconnected card
                    // ends in false.
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }

                    var adapterPhysicalAddress = adapter.GetPhysicalAddress();
                    // Adapters with an empty hardware address, such as loopback-style interfaces,
                    // cannot match and are passed over.
                    if (adapterPhysicalAddress == null || adapterPhysicalAddress.GetAddressBytes().Length == 0)
                    {
                        continue;
                    }

                    var adapterMacHex = adapterPhysicalAddress.ToString().Replace("-", "").Replace(":", "").ToUpper();
                    if (adapterMacHex != macHex)
                    {
                        continue;
                    }

                    var ipProperties = adapter.GetIPProperties();
                    var ipv4Properties = ipProperties.GetIPv4Properties();

                    var isDhcp = ipv4Properties.IsDhcpEnabled;
                    // The first Up adapter with a matching MAC decides the result; later adapters
                    // are not examined.
                    return !isDhcp;
                }
            }
            catch (Exception ex)
            {
                // After an exception is logged, control falls through to the false return below.
                NLogHelper.LogError(LogModuleType.Api, "判断本地网卡是否为静态IP时发生异常", ex);
            }

            return false;
        }

        /// <summary>
        /// 判断错误码是否为设备密码校验错误
        /// </summary>
        /// <param name="errorCode">设备返回的错误码</param>
        /// <returns>true: 密码校验错误, false: 非密码校验错误</returns>
        private static bool IsPasswordVerificationError(int errorCode)
        {
            // Only these three codes count; every other value, including 0, returns false.
            return errorCode == 10 || errorCode == 11 || errorCode == 12;
        }

        /// <summary>
        /// Records the old and new IP as a pending allocation for the SN. It then clones the
        /// device's parsed network info and rewrites its first network as static with the target IP
        /// and the local card's mask and gateway. Finally it attaches the password and hands the
        /// result to SendNetworkInfoArpRequest. True means the request was handed over, not that
        /// the device applied it.
        /// </summary>
        public bool SetStaticIpBySn(string sn, string targetIp, string password)
        {
            try
            {
                NLogHelper.LogInfo(LogModuleType.Api, $"收到设置静态IP请求: SN={sn}, TargetIP={targetIp}");
                // 根据SN获取ILiveDevice
                if (!_snToLiveDeviceMapping.TryGetValue(sn, out var liveDevice))
                {
                    NLogHelper.LogWarn(LogModuleType.Api, $"找不到SN为 {sn} 的 ILiveDevice 实例");
                    return false;
                }

                // 根据SN获取MAC地址
                if (!_snToMacMapping.TryGetValue(sn, out var macAddress))
                {
                    NLogHelper.LogWarn(LogModuleType.Api, $"找不到SN为 {sn} 的 MAC 地址映射");
                    return false;
                }

                // 记录当前分配IP到待清理队列
                if (!_macToIpMapping.TryGetValue(macAddress, out var currentIp))
                {
                    // A missing current IP is only logged; currentIp stays null and leads to a
                    // broadcast destination further down.
                    NLogHelper.LogWarn(LogModuleType.Api, $"找不到MAC地址为 {macAddress} 的当前 IP 地址记录");
                }
                if (!string.IsNullOrWhiteSpace(currentIp) && !string.Equals(currentIp, targetIp, StringComparison.OrdinalIgnoreCase))
                {
                    _snToPendingIpAllocationInfos.GetOrAdd(sn, _ => new PendingIpAllocationInfo()).OldAllocatedIp = currentIp;
                    NLogHelper.LogInfo(LogModuleType.Api, $"设备 {sn} 记录待释放旧IP: {currentIp}，目标IP: {targetIp}");
                }
                else
                {
                    _snToPendingIpAllocationInfos.GetOrAdd(sn, _ => new PendingIpAllocationInfo()).OldAllocatedIp = string.Empty;
                }
                // 存储当前分配IP
                _snToPendingIpAllocationInfos.GetOrAdd(sn, _ => new PendingIpAllocationInfo()).AllocatedIp = targetIp;

                // 获取设备原始网络信息
                Model.ArpData.DeviceNetworksInfo networkInfo;
                // The pending entry above is written before this lookup, so it stays in place even
                // when a later step returns false.
                if (_snToNetworkInfoMapping.TryGetValue(sn, out networkInfo))
                {
                    // 复制原始网络信息并修改IP
                    var modifiedNetworkInfo = CloneDeviceNetworksInfo(networkInfo);
                    NLogHelper.LogInfo(LogModuleType.Api, $"找到设备 {sn} 的原始网络信息，将基于原始信息进行修改");
                    // 修改网卡信息
                    if (modifiedNetworkInfo.Networks != null && modifiedNetworkInfo.Networks.Count > 0)
                    {
                        // Only the first network entry of the clone is rewritten; any further
                        // entries are sent unchanged.
                        var network = modifiedNetworkInfo.Networks[0];
                        network.Dhcp = 0;    // 设置为静态IP
                        network.Ip = targetIp; // 设置目标IP
                        // The mask and gateway come from the local PC card the device was found
                        // on, not from the device's own reported values.
                        var subnetMask = GetDeviceSubnetMask(liveDevice.MacAddress);
                        var gatewayIp = GetGatewayIPAddress(liveDevice.MacAddress);
                        // 设置子网掩码
                        if (subnetMask != null)
                        {
                            network.SubnetMask = subnetMask.ToString();
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.Api, $"设备 {sn} ,未获取到子网掩码");
                            // A missing mask aborts without sending, while a missing gateway below
                            // only falls back to 0.0.0.0.
                            return false;
                        }

                        // 设置网关
                        if (gatewayIp != null)
                        {
                            network.Gateway = gatewayIp.ToString();
                        }
                        else
                        {
                            network.Gateway = "0.0.0.0";
                            NLogHelper.LogInfo(LogModuleType.Api, $"设备 {sn} ,未获取到网关");
                        }

                        //传密码免得因为修改密码功能带来的设置失败
                        modifiedNetworkInfo.Password = password;
                        // The password is sent with password checking enabled.
                        modifiedNetworkInfo.IsEnablePasswordCheck = true;

                        NLogHelper.LogInfo(LogModuleType.Api, $"已修改设备 {sn} 的网络信息: IP={targetIp}, SubnetMask={network.SubnetMask}, Gateway={network.Gateway}, 已启用密码校验");
                        // 发送修改后的网络信息
                        var dstIp = IPAddress.Parse(currentIp ?? "255.255.255.255");
                        var dstMac = PhysicalAddress.Parse(macAddress.Replace("-", "").Replace(":", ""));
                        SendNetworkInfoArpRequest(liveDevice, dstIp, dstMac, modifiedNetworkInfo, sn);
                        return true;
                    }
                    else
                    {
                        NLogHelper.LogWarn(LogModuleType.Api, $"设备 {sn} 的原始网络信息中没有网卡信息，不设置");
                        return false;
                    }
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.Api, $"找不到设备 {sn} 的原始网络信息，不设置");
                    return false;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"根据SN设置静态IP时发生异常: SN={sn}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns only capture devices that have a MAC address and whose interface type is classed
        /// as wired or wireless.
        /// </summary>
        public List<ILiveDevice> GetNetworkCardList()
        {
            var list = new List<ILiveDevice>();
            try
            {
                // 安全获取设备列表（首次访问可能触发 wpcap.dll 加载）
                foreach (var device in CaptureDeviceList.Instance)
                {
                    if (device.MacAddress != null)
                    {
                        var interfaceType = GetDeviceInterfaceType(device.MacAddress);
                        if (IsWiredNetworkInterface(interfaceType) || IsWirelessNetworkInterface(interfaceType))
                        {
                            list.Add(device);
                        }
                    }
                }
            }
            catch (DllNotFoundException dllEx)
            {
                // 未安装 Npcap/WinPcap，wpcap.dll 缺失
                NLogHelper.LogError(LogModuleType.Api, "未检测到 WinPcap/Npcap (wpcap.dll)，跳过网卡列表获取。请安装 Npcap 以启用 ARP 设备搜索功能。", dllEx);
            }
            catch (BadImageFormatException badImageEx)
            {
                // Like the other catch blocks, this one logs and continues to return the list
                // rather than throwing.
                NLogHelper.LogError(LogModuleType.Api, "wpcap 模块加载失败（可能为 32/64 位不匹配），跳过网卡列表获取。", badImageEx);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Api, "获取网卡列表时发生异常，跳过 ARP 相关功能。", ex);
            }
            // The list is never null. After a failure it holds only the devices added before the
            // exception, often none.
            return list;
        }

        /// <summary>
        /// Accepts only four-byte InterNetwork addresses. Each rejection is logged with its reason.
        /// </summary>
        private static bool IsValidIPv4(IPAddress ip)
        {
            if (ip == null)
            {
                NLogHelper.LogWarn(LogModuleType.Api, "IPv4 校验失败：IP 为 null");
                return false;
            }

            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                NLogHelper.LogWarn(LogModuleType.Api, $"IPv4 校验失败：地址族不是 InterNetwork，ip={ip}, family={ip.AddressFamily}");
                return false;
            }

            var bytes = ip.GetAddressBytes();
            if (bytes.Length != 4)
            {
                NLogHelper.LogWarn(LogModuleType.Api, $"IPv4 校验失败：bytes 长度不是 4，ip={ip}, len={bytes.Length}");
                return false;
            }

            if (ip.IsIPv4MappedToIPv6)
            {
                NLogHelper.LogWarn(LogModuleType.Api, $"IPv4 校验失败：IPv4-mapped IPv6 不允许，ip={ip}");
                return false;
            }

            return true;
        }

        private static bool IsValidIPv4String(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                NLogHelper.LogWarn(LogModuleType.Api, "IPv4 字符串校验失败：value 为空");
                return false;
            }

            if (!IPAddress.TryParse(value.Trim(), out var ip))
            {
                NLogHelper.LogWarn(LogModuleType.Api, $"IPv4 字符串校验失败：无法解析为 IP，value={value}");
                return false;
            }

            return IsValidIPv4(ip);
        }

        private static bool IsUsableDeviceIp(string value)
        {
            if (!IsValidIPv4String(value))
            {
                return false;
            }

            return !IsZeroIpv4(value);
        }

        private static bool IsZeroIpv4(string value)
        {
            // This is a text comparison after trimming; null gives false.
            return string.Equals(value?.Trim(), "0.0.0.0", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsDeviceInIpSwitching(string sn)
        {
            // The device is switching only while the stored deadline is still in the future.
            // DateTime.MinValue, set when the state is cleared, always reads as not switching.
            return _deviceInfoRequestStates.TryGetValue(sn, out var requestState) &&
                   requestState.IpSwitchingUntilUtc > DateTime.UtcNow;
        }

        private bool ShouldIgnoreZeroIpDuringIpSwitching(string sn, string senderIP)
        {
            // A zero sender address is ignored only inside the switching window; outside it the
            // caller sees it normally.
            return IsDeviceInIpSwitching(sn) && IsZeroIpv4(senderIP);
        }

        private static bool ShouldSkipIpRefreshForActiveOnlineDevice(DeviceStatus status, double udpElapsedMs)
        {
            // The pattern "Online or TimeOut" binds before &&. The refresh is skipped only when
            // the status is one of those two and the last UDP activity is no older than
            // IpRefreshUdpRecencyMs.
            return status is DeviceStatus.Online or DeviceStatus.TimeOut &&
                   udpElapsedMs <= IpRefreshUdpRecencyMs;
        }

        private static bool IsAutoAllocationNetworkPayload(Model.ArpData.DeviceNetworksInfo payload)
        {
            if (payload?.Networks == null || payload.Networks.Count == 0)
            {
                return false;
            }

            // An empty or null network list gives false. Any entry that was modified or uses DHCP
            // (Dhcp not 0) also makes the whole payload false.
            return payload.Networks.All(network => !network.IsNetworkModified && network.Dhcp == 0);
        }

        private void MarkDeviceIpSwitching(string sn, string allocatedIp, DeviceInfoRequestState requestState)
        {
            // The window length reuses AutoIpAllocationRetryCooldownSeconds, counted from now in
            // UTC.
            requestState.IpSwitchingUntilUtc = DateTime.UtcNow.AddSeconds(AutoIpAllocationRetryCooldownSeconds);
            requestState.IpSwitchingAllocatedIp = allocatedIp;
            NLogHelper.LogInfo(LogModuleType.Api, $"设备 {sn} 进入IP切换中状态，allocatedIp={allocatedIp ?? "(null)"}, guardSeconds={AutoIpAllocationRetryCooldownSeconds}");
        }

        private void ClearDeviceIpSwitching(string sn, string reason)
        {
            // Returns early when the SN has no state or is not switching, so no exit message is
            // logged twice.
            if (!_deviceInfoRequestStates.TryGetValue(sn, out var requestState) ||
                requestState.IpSwitchingUntilUtc == DateTime.MinValue)
            {
                return;
            }

            requestState.IpSwitchingUntilUtc = DateTime.MinValue;
            requestState.IpSwitchingAllocatedIp = null;
            NLogHelper.LogInfo(LogModuleType.Api, $"设备 {sn} 退出IP切换中状态，reason={reason}");
        }

        private static bool IsValidSubnetMask(IPAddress mask)
        {
            if (!IsValidIPv4(mask))
            {
                return false;
            }

            var bytes = mask.GetAddressBytes();
            // Only the all-zero mask is rejected here. Any other four-byte IPv4 value passes.
            if (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0)
            {
                NLogHelper.LogWarn(LogModuleType.Api, $"子网掩码校验失败：掩码为 /0，不允许 mask={mask}");
                return false;
            }

            return true;
        }

        private static IPAddress GetFallbackBroadcastAddress()
        {
            return IPAddress.Broadcast;
        }

        /// <summary>
        /// Uses the mask of the matching local adapter address when there is one. Otherwise it
        /// assumes the last octet is the host part, and an invalid input gives 255.255.255.255.
        /// </summary>
        private IPAddress CalculateBroadcastAddress(IPAddress ipAddress)
        {
            if (!IsValidIPv4(ipAddress))
            {
                return GetFallbackBroadcastAddress();
            }

            var ipBytes = ipAddress.GetAddressBytes();
            if (ipBytes.Length != 4)
            {
                return GetFallbackBroadcastAddress();
            }

            var mask = GetLocalSubnetMaskForIp(ipAddress);
            if (mask != null && IsValidSubnetMask(mask))
            {
                var maskBytes = mask.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                {
                    ipBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                }
                return new IPAddress(ipBytes);
            }

            ipBytes[3] = 255;
            return new IPAddress(ipBytes);
        }

        private static IPAddress GetLocalSubnetMaskForIp(IPAddress ipAddress)
        {
            try
            {
                // All adapters are searched regardless of their status, and the first unicast
                // address exactly equal to the input returns its IPv4 mask. Null means the address
                // is not one of this PC's own, or the lookup threw.
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.Equals(ipAddress))
                        {
                            return unicast.IPv4Mask;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Api, "获取本地网卡子网掩码时发生异常", ex);
            }
            return null;
        }

    }
}
