/*
 * Carries a device protocol inside ARP frames, in both directions. The two senders build an ARP
 * request, add a protocol message after it (network settings or a device-info query) and send the
 * frame as unicast to the device MAC on a live capture adapter. The message is encrypted when a
 * key is found for the device's SN. The capture callback reverses this: it strips the ARP body and
 * the trailing CRC, reads the command code to decide whether to decrypt, parses the frame and
 * hands it to one of the processing queues. The state shared by these paths is _snToMacMapping,
 * _snToKeyMapping, _macToIpMapping, _observedArpSenderIps and _deviceInfoRequestStates.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Bll.Model;
using Brireria.Bll.Model.ArpData;
using Brireria.Core.Device.Model;
using PacketDotNet;
using SharpPcap;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// 基于MAC地址的底层通讯服务(适配新设备协议)
    /// </summary>
    public partial class MacDeviceService
    {
        /// <summary>
        /// ARP请求包结构: 以太网头(14) + ARP包(28) + 协议头(6) + 消息体(270) + CRC(4)  可能还有padding。
        /// </summary>
        /// <param name="deviceToUse"></param>
        /// <param name="dstIp"></param>
        /// <param name="macAddress"></param>
        /// <param name="deviceNetworksInfo"></param>
        private void SendNetworkInfoArpRequest(ILiveDevice deviceToUse, IPAddress dstIp, PhysicalAddress macAddress, DeviceNetworksInfo deviceNetworksInfo, string? sn = null)
        {
            // Any exception during lookup, packet building or sending is logged and swallowed, so
            // the caller gets no failure signal. A throw from SendPacket also skips the context
            // caching and IP marking that follow it.
            try
            {
                // The adapter MAC is both the ARP sender hardware address and the Ethernet source,
                // so nothing is built when it is unknown.
                if (deviceToUse.MacAddress == null)
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"网卡Mac地址为空");
                    return;
                }

                // 如果没有提供SN，尝试根据MAC地址查找
                if (string.IsNullOrEmpty(sn))
                {
                    // PhysicalAddress.ToString gives bare hex digits such as "0011AABBCCDD". The
                    // == comparison on the next line is case-sensitive, so a stored value only
                    // matches when it was saved in this same uppercase, separator-free form.
                    string macString = macAddress.ToString().ToUpper();
                    // FirstOrDefault returns a default pair when no value matches, so sn becomes
                    // null. If several SNs share this MAC, the first one enumerated wins.
                    sn = _snToMacMapping.FirstOrDefault(x => x.Value == macString).Key;
                }

                // 查找设备密钥
                byte[]? deviceKey = null;
                // sn is null or empty, or it has no entry in _snToKeyMapping, so deviceKey stays
                // null. A warning is logged and the request is still sent.
                if (!string.IsNullOrEmpty(sn) && _snToKeyMapping.TryGetValue(sn, out var key))
                {
                    deviceKey = key;
                    NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"为设备 {sn} 找到加密密钥");
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"无法找到设备SN={sn}的加密密钥，将发送未加密的请求包");
                }


                // Without a source IPv4 for the ARP sender protocol address the method returns
                // before anything is built or sent.
                if (!TryGetDeviceIpAddressForArp(deviceToUse, out var srcIP, "网络设置"))
                {
                    return;
                }

                // 以太网头部 (14) + ARP(28)
                var arpPacket = new ArpPacket(ArpOperation.Request, macAddress, dstIp, deviceToUse.MacAddress, srcIP);
                // 构建设置网络信息请求包 (6 + var)
                // 根据设备密钥决定是否加密
                var setNetworkInfoBytes = NovaProtocolBuilder.BuildSetNetworkInfoRequest(
                    srcIP, dstIp, deviceNetworksInfo, deviceKey);
                // CRC (4, 有效数据最小长度保证)
                byte[] packetBytes = BuildArpExtendedPayloadWithCrc(arpPacket.Bytes, setNetworkInfoBytes);

                // The Ethernet destination is the device MAC, not the broadcast address, so only
                // that device's NIC should accept the frame. The type field stays ARP so the
                // device parses the payload as ARP.
                var ethernetPacket = new EthernetPacket(deviceToUse.MacAddress, macAddress, EthernetType.Arp);
                // The payload is the prepared byte array (ARP body, protocol message and CRC), not
                // the ArpPacket object, so the frame is the 14-byte Ethernet header followed by
                // exactly those bytes.
                ethernetPacket.PayloadData = packetBytes;
                //发送数据包
                deviceToUse.SendPacket(ethernetPacket);

                NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, "发送到Arp网络设置信息包mac:" + macAddress.ToString());
                // The context of this third packet is cached per SN only when an SN is known. The
                // stored payload is the result of CloneDeviceNetworksInfo, not the caller's
                // instance.
                if (!string.IsNullOrWhiteSpace(sn))
                {
                    var requestState = _deviceInfoRequestStates.GetOrAdd(sn, _ => new DeviceInfoRequestState());
                    requestState.LastNetworkInfoDstIp = dstIp;
                    requestState.LastNetworkInfoMacAddress = macAddress;
                    requestState.LastNetworkInfoPayload = CloneDeviceNetworksInfo(deviceNetworksInfo);
                    NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"设备 {sn} 第三包发送上下文已缓存: dstIp={dstIp}, dstMac={macAddress}, {BuildNetworkInfoLogSummary(requestState.LastNetworkInfoPayload)}");
                }
                // Only the first network entry's IP is marked as occupied. This happens only after
                // SendPacket returns, and only for a known SN with a valid IPv4 string, so an
                // empty Networks list or a non-IPv4 value skips the marking.
                if (!string.IsNullOrWhiteSpace(sn)
                    && deviceNetworksInfo.Networks is { Count: > 0 }
                    && IsValidIPv4String(deviceNetworksInfo.Networks[0].Ip))
                {
                    MarkAllocatedIpOccupiedAfterThirdPacketSend(sn, deviceNetworksInfo.Networks[0].Ip, nameof(SendNetworkInfoArpRequest));
                }


            }
            catch (Exception ex)
            {
                // Unlike the other log calls in this method, this one passes no LogModuleType.
                NLogHelper.LogError("发送ARP请求失败", ex);
            }
        }

        /// <summary>
        /// 异步发送ARP请求获取设备信息(不等待响应)
        /// </summary>
        /// <param name="dstIp">广播ARP</param>
        /// <param name="macAddress">设备MAC地址</param>
        private void SendGetDeviceInfoArpRequest(ILiveDevice deviceToUse, IPAddress dstIp, PhysicalAddress macAddress, string? sn = null)
        {
            // Same frame layout as the network-info sender, but no per-SN state is cached and no
            // IP is marked after sending.
            try
            {
                if (deviceToUse.MacAddress == null)
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"网卡Mac地址为空");
                    return;
                }

                // The source IP is resolved before the SN and key lookup here, so a missing
                // address returns before any key warning is logged.
                if (!TryGetDeviceIpAddressForArp(deviceToUse, out var srcIP, "设备信息"))
                {
                    return;
                }

                // 如果没有提供SN，尝试根据MAC地址查找
                if (string.IsNullOrEmpty(sn))
                {
                    string macString = macAddress.ToString().ToUpper();
                    // This is the same lookup as in the network-info sender: an exact,
                    // case-sensitive match on the uppercase MAC string, with a null SN when
                    // nothing matches.
                    sn = _snToMacMapping.FirstOrDefault(x => x.Value == macString).Key;
                }

                // 查找设备密钥
                byte[]? deviceKey = null;
                // When no key is found, the device-info query goes out unencrypted and a warning
                // is logged.
                if (!string.IsNullOrEmpty(sn) && _snToKeyMapping.TryGetValue(sn, out var key))
                {
                    deviceKey = key;
                    NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"为设备 {sn} 找到加密密钥");
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"无法找到设备SN={sn}的加密密钥，将发送未加密的请求包");
                }

                // 以太网头部 (14) + ARP(28)
                var arpPacket = new ArpPacket(ArpOperation.Request, macAddress, dstIp, deviceToUse.MacAddress, srcIP);
                //获取设备信息的请求包(本机IP信息6字节 + 目标设备信息6字节)
                var getDeviceInfoBytes = NovaProtocolBuilder.BuildDeviceInfoGetRequest(srcIP, dstIp, deviceKey);
                // The ARP body comes first, then the query message, then the CRC that
                // BuildArpExtendedPayloadWithCrc appends.
                byte[] packetBytes = BuildArpExtendedPayloadWithCrc(arpPacket.Bytes, getDeviceInfoBytes);
                // This frame is also unicast to the device MAC with the ARP EtherType.
                var ethernetPacket = new EthernetPacket(deviceToUse.MacAddress, macAddress, EthernetType.Arp);
                ethernetPacket.PayloadData = packetBytes;
                //发送数据包
                deviceToUse.SendPacket(ethernetPacket);
                // The log is written only when SendPacket did not throw; a throw goes to the catch
                // below instead.
                NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, "发送到Arp设备信息获取包" + macAddress.ToString());
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("发送ARP请求失败", ex);
            }
        }

        /// <summary>
        /// 处理ARP数据包
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Device_OnPacketArrival(object sender, SharpPcap.PacketCapture e)
        {
            // Events raised by a sender that is not an ILiveDevice are ignored without logging,
            // because the reply path needs the live adapter.
            if (sender is ILiveDevice liveDevice)
            {
                try
                {
                    var rawPacket = e.GetPacket();

                    // An empty capture is logged with which part was missing and then dropped
                    // before parsing.
                    if (rawPacket == null || rawPacket.Data == null || rawPacket.Data.Length == 0)
                    {
                        NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 原始数据包为空，跳过处理, rawPacketNull={rawPacket == null}, rawDataNull={rawPacket?.Data == null}, rawDataLen={(rawPacket?.Data?.Length is int rawDataLen ? rawDataLen.ToString() : "null")}");
                        return;
                    }
                    // The parse uses the capture's link-layer type, so Extract below can find the
                    // ARP layer under the Ethernet header.
                    var packet = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data);

                    if (packet.Extract<ArpPacket>() is ArpPacket arpPacket)
                    {
                        //获取ARP数据包
                        var senderHardwareAddress = arpPacket.SenderHardwareAddress;
                        var senderProtocolAddress = arpPacket.SenderProtocolAddress;
                        // The code expects these bytes to hold the 28-byte ARP body followed by
                        // the protocol extension and its CRC.
                        var rawArpBytes = arpPacket.Bytes;

                        if (senderHardwareAddress == null
                            || senderProtocolAddress == null
                            || rawArpBytes == null
                            || rawArpBytes.Length == 0)
                        {
                            NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] ARP关键字段为空，跳过处理, senderHardwareAddressNull={senderHardwareAddress == null}, senderProtocolAddressNull={senderProtocolAddress == null}, arpBytesNull={rawArpBytes == null}, arpBytesLen={(rawArpBytes?.Length is int arpBytesLen ? arpBytesLen.ToString() : "null")}");
                            return;
                        }

                        // Both MACs are upper-cased invariantly so that every later comparison and
                        // dictionary key uses one form.
                        var senderMac = senderHardwareAddress.ToString().ToUpperInvariant();
                        var senderIp = senderProtocolAddress.ToString();
                        var localMac = liveDevice.MacAddress?.ToString()?.ToUpperInvariant();
                        // Frames whose sender MAC equals this adapter's MAC are the requests sent
                        // by the methods above, echoed back by the capture, so they are dropped.
                        if (!string.IsNullOrWhiteSpace(localMac)
                            && string.Equals(senderMac, localMac, StringComparison.OrdinalIgnoreCase))
                        {
                            NLogHelper.LogDebug(LogModuleType.DeviceInfoArp,
                                $"[Perf][OnPacketArrival] 忽略本机自发包 localMac={localMac}");
                            return;
                        }

                        var ethernetPacket = packet.Extract<EthernetPacket>();
                        var srcMac = senderMac;
                        var dstMac = ethernetPacket?.DestinationHardwareAddress?.ToString()?.ToUpperInvariant() ?? "(null)";
                        // Usable sender IPs are recorded before the unicast filter below, so
                        // frames that are dropped afterwards still add to _observedArpSenderIps.
                        if (IsUsableDeviceIp(senderIp))
                        {
                            _observedArpSenderIps.TryAdd(senderIp, true);
                        }

                        if (ethernetPacket?.DestinationHardwareAddress is { } ethernetDst
                            && !string.IsNullOrWhiteSpace(localMac))
                        {
                            var dstBytes = ethernetDst.GetAddressBytes();
                            // Bit 0 of the first destination byte is the Ethernet group bit.
                            // Broadcast (FF-…) and multicast frames pass. A unicast frame passes
                            // only when it is addressed to this adapter; for example, a frame to
                            // 00-11-22-33-44-55 on an adapter with a different MAC is dropped.
                            // When the adapter MAC is unknown, this filter is skipped.
                            if (dstBytes.Length > 0
                                && (dstBytes[0] & 0x01) == 0
                                && !string.Equals(dstMac, localMac, StringComparison.OrdinalIgnoreCase))
                            {
                                NLogHelper.LogInfo(LogModuleType.DeviceInfoArp,
                                    $"[OnPacketArrival] 丢弃单播给其它PC的ARP包 dstMac={dstMac}, localMac={localMac}, senderMac={senderMac}, senderIP={senderIp}");
                                return;
                            }
                        }

                        // ARP正文(28)
                        int ARP_HEADER_LENGTH = 28;
                        // 计算ARP正文后面的数据部分起始位置和长度

                        int extendStart = ARP_HEADER_LENGTH;
                        // This works out to rawLen − 32, so the slice runs from index 28 through
                        // rawLen − 5 and leaves out the last 4 bytes. For example, rawLen 64 gives
                        // 32 bytes at indexes 28 to 59.
                        int extendLength = rawArpBytes.Length - 5/*校验和*/ - extendStart + 1;

                        // 如果没有扩展数据，直接返回
                        if (extendLength <= 0)
                        {
                            // With 32 bytes or fewer there is nothing after the ARP body except
                            // the trailing 4 bytes.
                            NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 数据长度不足，无法解析扩展区，senderMac={senderMac}, senderIP={senderIp}, rawLen={rawArpBytes.Length}");
                            return;
                        }

                        // The slice is copied into its own array, which is the buffer that both
                        // parsers below read.
                        var msgBuffer = rawArpBytes.AsSpan(extendStart, extendLength).ToArray();

                        // A header that cannot be parsed ends processing without a log entry.
                        if (NovaFrameHead.Parse(msgBuffer) is not NovaFrameHead novaFrameHead) return;
                        //从设备发往电脑的命令需要解密,回复的有验证标志
                        //提前手动解析NovaFrameBody获取CommandCode
                        var needDecrypt = false;
                        byte[]? decryptionKey = null;
                        uint? detectedCommandCode = null;

                        // The body is taken to start at offset 22 of the message buffer. A buffer
                        // shorter than 22 + FrameLength bytes returns silently in the else branch.
                        if (msgBuffer.Length >= 22 + novaFrameHead.FrameLength)
                        {
                            // 手动解析NovaFrameBody获取CommandCode
                            byte[] bodyBytes = new byte[novaFrameHead.FrameLength];
                            Array.Copy(msgBuffer, 22, bodyBytes, 0, (int)novaFrameHead.FrameLength);

                            // This pre-parse reads the body without decryption only to learn the
                            // command code. If it fails, needDecrypt stays false and the full
                            // parse below is tried in the clear.
                            var novaFrameBody = NovaFrameBody.Parse(bodyBytes);
                            if (novaFrameBody != null)
                            {
                                var commandCode = novaFrameBody.TlvData.CommandCode;
                                detectedCommandCode = commandCode;
                                NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 识别命令码 command=0x{commandCode:X8}, senderMac={senderMac}");
                                //从设备发送的命令需要解密   
                                //设备搜索响应命令不再需要解密
                                if (commandCode == 0x00010002u ||
                                    commandCode == 0x00010003u)
                                {
                                    // Only command codes 0x00010002 and 0x00010003 are decrypted;
                                    // 0x00010001 search responses are parsed in the clear. The key
                                    // is found through a case-insensitive MAC match. If no key is
                                    // found, needDecrypt stays true and a null key is passed on.
                                    needDecrypt = true;
                                    //根据发送方MAC地址获取对应的密钥
                                    var deviceMapping = _snToMacMapping.FirstOrDefault(x => string.Equals(x.Value, senderMac, StringComparison.OrdinalIgnoreCase));
                                    if (!string.IsNullOrEmpty(deviceMapping.Key) && _snToKeyMapping.TryGetValue(deviceMapping.Key, out var key))
                                    {
                                        decryptionKey = key;
                                        NLogHelper.LogInfo(LogModuleType.DeviceInfoArp, $"为命令码0x{commandCode:X8}找到解密密钥，SN={deviceMapping.Key}");
                                    }
                                    else
                                    {
                                        NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"无法找到发送方MAC={senderMac}的密钥，将尝试不解密");
                                    }
                                }
                            }
                        }
                        else
                        {
                            return;
                        }

                        // This is the full parse, with the decryption decision made above. A null
                        // result goes to the warning in the else branch, which reports the
                        // pre-parsed command code.
                        var novaFrame = NovaFrame.Parse(msgBuffer, needDecrypt, decryptionKey);

                        if (novaFrame != null)
                        {
                            var commandCode = novaFrame.Body?.TlvData?.CommandCode;
                            // A frame that parsed but has no body, TLV or command code is logged
                            // and dropped.
                            if (commandCode == null)
                            {
                                NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] NovaFrame结构不完整，senderMac={senderMac}, senderIP={senderIp}");
                                return;
                            }

                            string deviceSn = null;
                            DeviceSearchResponseData? searchResponseData = null;

                            // An SN is taken from a search response only when NodeType is 9 and
                            // the SN field is not blank. Otherwise deviceSn stays null, and the IP
                            // mapping update at the end is skipped.
                            if (commandCode.Value == 0x00010001u)
                            {
                                // 设备搜索响应包含完整的设备信息(64字节)
                                searchResponseData = novaFrame.Body.TlvData.GetUserData<DeviceSearchResponseData>();
                                if (searchResponseData != null &&
                                    searchResponseData.NodeType == 9 &&
                                    !string.IsNullOrWhiteSpace(searchResponseData.SN))
                                {
                                    deviceSn = searchResponseData.SN;
                                }
                            }
                            else if (commandCode.Value == 0x00010002u)
                            {
                                // 对于响应包，通过MAC地址查找已存在的SN
                                var existingDevice = _snToMacMapping.FirstOrDefault(x => string.Equals(x.Value, senderMac, StringComparison.OrdinalIgnoreCase));
                                // Replies carry no SN, so the device must already be in
                                // _snToMacMapping for deviceSn to be set.
                                if (!string.IsNullOrWhiteSpace(existingDevice.Key))
                                {
                                    deviceSn = existingDevice.Key;
                                }
                            }
                            else if (commandCode.Value == 0x00010003u)
                            {
                                // 对于网络设置响应，通过MAC地址查找已存在的SN
                                var existingDevice = _snToMacMapping.FirstOrDefault(x => string.Equals(x.Value, senderMac, StringComparison.OrdinalIgnoreCase));
                                // This is the same MAC-based SN lookup, for network-setting
                                // replies.
                                if (!string.IsNullOrWhiteSpace(existingDevice.Key))
                                {
                                    deviceSn = existingDevice.Key;
                                }
                            }

                            // 根据命令字派发到分类处理队列，避免同一条高优先级队列被心跳FIFO完全挤压。
                            switch (commandCode.Value)
                            {
                                case 0x00010001u:
                                    // The SN passed on comes straight from the response, even when
                                    // the NodeType check above rejected it as deviceSn.
                                    string? deviceSerialNumberForLog = searchResponseData?.SN;
                                    EnqueueDeviceSearchResponse(
                                        srcMac,
                                        senderIp,
                                        novaFrame,
                                        liveDevice,
                                        arpPacket,
                                        deviceSerialNumberForLog);
                                    break;
                                case 0x00010002u:
                                    // The trace id and the enqueue timestamp are created here,
                                    // before queuing, and captured into the handler's closure.
                                    var deviceInfoTraceId = CreatePerfTraceId("DeviceInfoGet", senderMac, senderIp);
                                    NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 入队DeviceInfoGet处理，senderMac={senderMac}, senderIP={senderIp}");
                                    // The device-info reply is marked as queued before the work
                                    // item is enqueued.
                                    MarkDeviceInfoQueuedForProcessing(deviceSn, senderMac, senderIp);
                                    var perfEnqueueUtc = DateTime.UtcNow;
                                    _taskProcessor.Enqueue(() => HandleDeviceInfoResponseInfo(
                                        senderMac,
                                        senderIp,
                                        novaFrame,
                                        liveDevice,
                                        arpPacket,
                                        deviceInfoTraceId,
                                        perfEnqueueUtc), TaskPriority.High);
                                    break;
                                case 0x00010003u:
                                    NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 入队SetNetworkInfo处理，senderMac={senderMac}, senderIP={senderIp}");
                                    // Set-network replies go to _taskSetNetworkProcessor, separate
                                    // from the _taskProcessor queue that device-info replies use.
                                    // Any other command code falls through the switch and is not
                                    // dispatched.
                                    MarkSetNetworkQueuedForProcessing(deviceSn, senderMac, senderIp);
                                    _taskSetNetworkProcessor.Enqueue(() => HandleReSetNetworkInfoResponse(senderMac, senderIp, novaFrame, liveDevice, arpPacket), TaskPriority.High);
                                    break;
                            }

                            //更新设备的 MAC ⇄ IP 映射（若设备已知）。
                            if (!string.IsNullOrWhiteSpace(deviceSn) && _snToMacMapping.TryGetValue(deviceSn, out var mappedMac)
                                && string.Equals(mappedMac, senderMac, StringComparison.OrdinalIgnoreCase)
                                && IsUsableDeviceIp(senderIp))
                            {
                                // The mapping is updated only when the SN's recorded MAC equals
                                // the sender MAC. The old-IP release runs before _macToIpMapping
                                // is overwritten, so at that moment the previous entry for this
                                // MAC is still in place.
                                ReleaseOldIpOccupationIfChanged(senderMac, senderIp, "OnPacketArrival");
                                // The key is the uppercase sender MAC, so later lookups must use
                                // the same form.
                                _macToIpMapping[senderMac] = senderIp;
                                NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 已更新设备IP映射，SN={deviceSn}, senderMac={senderMac}, senderIP={senderIp}");
                            }

                            NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 处理完成，command=0x{commandCode.Value:X8}, senderMac={senderMac}, senderIP={senderIp}, needDecrypt={needDecrypt}, hasKey={decryptionKey != null}");
                        }
                        else
                        {
                            var detectedCommandCodeStr = detectedCommandCode != null
                                ? $"0x{detectedCommandCode.Value:X8}"
                                : "Unknown";
                            // The detected command shows which code the pre-parse saw, even though
                            // the full parse failed.
                            NLogHelper.LogWarn(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] NovaFrame解析失败，senderMac={senderMac}, senderIP={senderIp}, detectedCommand={detectedCommandCodeStr}, needDecrypt={needDecrypt}, hasKey={decryptionKey != null}");
                        }
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.DeviceInfoArp, $"[Perf][OnPacketArrival] 非ARP包，跳过处理");
                    }
                }
                catch (Exception err)
                {
                    // Exceptions thrown while parsing or enqueuing are logged here and the packet
                    // is dropped. The queued handlers run later, outside this try.
                    NLogHelper.LogError(LogModuleType.DeviceInfoArp, "设备收到消息错误", err);
                }
            }
        }
    }
}
