/*
 * Part of a singleton service that listens for ARP traffic on every local network card and keeps
 * per-device state in concurrent dictionaries keyed by SN, MAC or IP. SearchDevices stores the
 * caller's callback and tree dictionary, stops any earlier run, and opens each card in promiscuous
 * mode with an "arp" filter. It then starts two 5-second loops, one calling
 * SendDiscoveryArpRequest per card and one checking request timeouts, and subscribes to
 * SubnetHelper events. An interface change restarts the whole ARP search, while a subnet change
 * only refreshes cached local addresses. StopArpSearch cancels both loops, closes the cards and
 * clears the per-run state; static helpers supply a CRC-32, striped locks and trace ids.
 */
using Base.MessageCenter;
using Brireria.Base.Threading;
using Brireria.Base.Log;
using Brireria.Base.Network;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.ArpData;
using Brireria.Bll.Model.Device;
using PacketDotNet;
using PacketDotNet.Utils;
using SharpPcap;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Log = Brireria.Base.Log;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// Mac设备服务类 - 用于搜索和管理局域网中的设备
    /// 通过ARP协议探测设备IP地址，并为设备分配IP
    /// </summary>
    public partial class MacDeviceService
    {
        // 任务处理器
        private static readonly TaskProcessor _taskProcessor;
        private static readonly TaskProcessor _taskSetNetworkProcessor;
        /// <summary>
        /// Counter behind CreatePerfTraceId, only ever changed through Interlocked.Increment so
        /// concurrent callers get distinct numbers.
        /// </summary>
        private static long _perfTraceSequence;
        private static readonly TaskProcessor _taskSerachProcessor;
        private const int AutoIpAllocationRetryCooldownSeconds = 30;
        /// <summary>
        /// Serves both as the pause between rounds of the discovery and timeout loops and as the
        /// longest StopArpSearch waits for each loop to finish.
        /// </summary>
        private const int ArpWaitTime = 5000;
        private const int DeviceInfoRequestTimeout = 5000;
        private const int DeviceInfoRequestRetryLimit = 5;
        private const int NetworkInfoRequestRetryLimit = 5;
        private const int HotOccupiedIpCacheTtlMs = 10000;
        /// <summary>
        /// Each NIC gets this many allocation semaphores and cursors, and
        /// ComputeAllocationStripeIndex maps into 0..15; the static IP lock pool is sized at
        /// sixteen times this, i.e. 256 buckets.
        /// </summary>
        private const int NetworkIpAllocationStripeCount = 16;
        private const double IpRefreshUdpRecencyMs = 5000d;

        /// <summary>
        /// The three processors are created and started once per process with 30, 10 and 10
        /// workers; their TaskFailed handlers only log, so a failed task does not stop the
        /// processor. The CRC table and lock buckets are built here, so every later static call can
        /// rely on them.
        /// </summary>
        static MacDeviceService()
        {
            _taskProcessor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 30 }, "MacDeviceService");
            _taskSetNetworkProcessor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 10 }, "MacDeviceService_Network");
            _taskSerachProcessor = new TaskProcessor(new TaskProcessorOptions { WorkerCount = 10 }, "MacDeviceService_Serach");
            _instanceLock = new object();
            IpOccupationMutationLocks = CreateOccupationLockBuckets(NetworkIpAllocationStripeCount * 16);
            Crc32Table = BuildCrc32Table();
            _taskProcessor.TaskFailed += (s, e) =>
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, $"TaskProcessor 任务失败 TaskId={e.TaskId}", e.Exception);
            };
            _taskProcessor.Start();

            _taskSerachProcessor.TaskFailed += (s, e) =>
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, $"TaskSerachProcessor 任务失败 TaskId={e.TaskId}", e.Exception);
            };
            _taskSerachProcessor.Start();

            _taskSetNetworkProcessor.TaskFailed += (s, e) =>
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, $"TaskSetNetworkProcessor 任务失败 TaskId={e.TaskId}", e.Exception);
            };
            _taskSetNetworkProcessor.Start();

           
        }
        /// <summary>
        /// The id is stage, UTC time to the millisecond, sequence number, MAC and IP joined by
        /// dashes; the sequence keeps two ids made in the same millisecond for the same sender
        /// distinct.
        /// </summary>
        private static string CreatePerfTraceId(string stage, string senderMac, string senderIP)
        {
            var seq = System.Threading.Interlocked.Increment(ref _perfTraceSequence);
            return $"{stage}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{seq}-{senderMac}-{senderIP}";
        }

        /// <summary>
        /// 仅当状态为 None 或 Failed 时允许发送设备信息请求；
        /// 其余状态（如搜索中）禁止重复发送。
        /// </summary>
        private static bool CanSendDeviceInfoRequestAfterStateRecheck(DeviceInfoRequestStatus status)
        {
            return status == DeviceInfoRequestStatus.None
                || status == DeviceInfoRequestStatus.Failed;
        }
        /// <summary>
        /// Builds the byte lookup table for the standard CRC-32 with reflected polynomial
        /// 0xEDB88320: each entry is the byte value pushed through eight shift steps, XORing in the
        /// polynomial whenever the low bit was set. Example: for i = 128, seven shifts leave 1, and
        /// the eighth step gives 0 ^ 0xEDB88320, so table[128] = 0xEDB88320.
        /// </summary>
        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint i = 0; i < table.Length; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 1) != 0
                        ? (crc >> 1) ^ 0xEDB88320u
                        : (crc >> 1);
                }
                table[i] = crc;
            }
            return table;
        }

        /// <summary>
        /// Byte-at-a-time table CRC: start from all ones, fold each byte in through the table, then
        /// invert. Empty input gives 0xFFFFFFFF ^ 0xFFFFFFFF = 0; the bytes of "123456789" give the
        /// standard check value 0xCBF43926.
        /// </summary>
        private static uint CalculateCrc32(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
            {
                crc = (crc >> 8) ^ Crc32Table[(crc ^ data[i]) & 0xFF];
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint CalculateCrc32(byte[] data)
        {
            return CalculateCrc32(data.AsSpan());
        }

        /// <summary>
        /// Each bucket is a distinct plain object used only as a Monitor target; the static
        /// constructor asks for 256 of them.
        /// </summary>
        private static object[] CreateOccupationLockBuckets(int count)
        {
            var buckets = new object[count];
            for (int i = 0; i < count; i++)
            {
                buckets[i] = new object();
            }

            return buckets;
        }

        /// <summary>
        /// Picks the bucket for an IP from a case-insensitive string hash; masking with
        /// int.MaxValue clears the sign bit so the modulo can never be negative. Different IPs can
        /// land in one bucket, so holding it may also block other addresses. The bucket is stable
        /// only within one process, because .NET string hashes differ between runs.
        /// </summary>
        private static object GetIpOccupationMutationLock(string ip)
        {
            var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(ip);
            return IpOccupationMutationLocks[(hash & int.MaxValue) % IpOccupationMutationLocks.Length];
        }

        /// <summary>
        /// Hashes "sn|mac" as UTF-8 with CRC-32 and takes it modulo 16, giving a stripe in 0..15.
        /// Unlike the string hash above, this result is the same in every run. A null sn or MAC
        /// just concatenates as empty.
        /// </summary>
        private static int ComputeAllocationStripeIndex(string sn, string deviceMac)
        {
            var key = sn + "|" + deviceMac;
            return (int)(CalculateCrc32(System.Text.Encoding.UTF8.GetBytes(key)) % NetworkIpAllocationStripeCount);
        }


        /// <summary>
        /// Returns the NIC's 16 semaphores, each created with count 1 so it acts as an
        /// async-capable mutex for one stripe. Racing callers may both run the factory, but
        /// ConcurrentDictionary stores and returns just one array. StopArpSearch drops these
        /// arrays, so a restart hands out fresh semaphores.
        /// </summary>
        private SemaphoreSlim[] GetOrCreateStripeLocks(string normalizedNicMac)
        {
            return _networkIpAllocationStripeLocks.GetOrAdd(normalizedNicMac, _ =>
            {
                var locks = new SemaphoreSlim[NetworkIpAllocationStripeCount];
                for (int i = 0; i < locks.Length; i++)
                {
                    locks[i] = new SemaphoreSlim(1, 1);
                }

                return locks;
            });
        }

        /// <summary>
        /// Returns a per-NIC array of 16 zero-initialised ints; every caller for the same key gets
        /// the same array instance, so element writes are seen by all of them.
        /// </summary>
        private int[] GetOrCreateStripeCursors(string normalizedNicMac)
        {
            return _networkIpAllocationStripeCursors.GetOrAdd(normalizedNicMac, _ =>
            {
                return new int[NetworkIpAllocationStripeCount];
            });
        }
        /// <summary>
        /// Returns ARP bytes, then the extended data, then 4 bytes of CRC-32 computed over the
        /// first two parts, written low byte first. Example: 28 ARP bytes plus 10 extended bytes
        /// give a 42-byte buffer, with the CRC taken over bytes 0..37 and stored at 38..41. Despite
        /// its name, the returned buffer includes the CRC.
        /// </summary>
        private static byte[] BuildArpExtendedPayloadWithCrc(byte[] arpBytes, byte[] extendedData)
        {
            var frameWithoutFcs = new byte[arpBytes.Length + extendedData.Length + 4];
            Array.Copy(arpBytes, 0, frameWithoutFcs, 0, arpBytes.Length);
            Array.Copy(extendedData, 0, frameWithoutFcs, arpBytes.Length, extendedData.Length);
            var frameWithoutFcsLength = frameWithoutFcs.Length - 4;
            var crc32 = CalculateCrc32(frameWithoutFcs.AsSpan(0, frameWithoutFcsLength));
            frameWithoutFcs[frameWithoutFcsLength] = (byte)(crc32 & 0xFF);
            frameWithoutFcs[frameWithoutFcsLength + 1] = (byte)((crc32 >> 8) & 0xFF);
            frameWithoutFcs[frameWithoutFcsLength + 2] = (byte)((crc32 >> 16) & 0xFF);
            frameWithoutFcs[frameWithoutFcsLength + 3] = (byte)((crc32 >> 24) & 0xFF);
            return frameWithoutFcs;
        }

        /// <summary>
        /// Assigned in the static constructor; it only guards creation of _instance.
        /// </summary>
        private static readonly object _instanceLock;

        /// <summary>
        /// 单例实例属性
        /// </summary>
        public static MacDeviceService Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (_instanceLock)
                {
                    if (_instance == null) _instance = new MacDeviceService();
                }
                return _instance;
            }
        }

        private static MacDeviceService _instance;

        /// <summary>
        /// Set by SearchDevices and replaced on every call.
        /// </summary>
        private DeviceModelChangeCallback _deviceModelChangeCallback;
        private static readonly object[] IpOccupationMutationLocks;
        private static readonly uint[] Crc32Table;

        /// <summary>
        /// 存储网络接口与设备IP地址的映射关系
        /// </summary>
        private ConcurrentDictionary<ILiveDevice, System.Net.IPAddress> deviceToIps = new ConcurrentDictionary<ILiveDevice, System.Net.IPAddress>();
        /// <summary>
        /// 网卡配置缓存（Key=网卡MAC，Value=网卡IP/子网掩码/网关）
        /// </summary>
        private Dictionary<string, NetworkInterfaceAddressInfo> _networkInterfaceConfigByMac = new Dictionary<string, NetworkInterfaceAddressInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 树设备字典
        /// </summary>
        private ConcurrentDictionary<string, TreeDeviceItemModel> _treeDeviceDic = new ConcurrentDictionary<string, TreeDeviceItemModel>();
        /// <summary>
        /// SN到MAC地址的映射
        /// </summary>
        private ConcurrentDictionary<string, string> _snToMacMapping = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// 设备MAC到IP地址的映射
        /// </summary>
        private ConcurrentDictionary<string, string> _macToIpMapping = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// 已占用的IP地址缓存（线程安全哈希表）
        /// </summary>
        private ConcurrentDictionary<string, IpOccupationInfo> _ipOccupationInfos = new ConcurrentDictionary<string, IpOccupationInfo>();
        /// <summary>
        /// Not cleared by StopArpSearch, so entries survive an ARP search restart.
        /// </summary>
        private ConcurrentDictionary<string, PendingIpAllocationInfo> _snToPendingIpAllocationInfos = new ConcurrentDictionary<string, PendingIpAllocationInfo>();
        /// <summary>
        /// SN到设备输出网络端口的映射
        /// </summary>
        private ConcurrentDictionary<string, ILiveDevice> _snToLiveDeviceMapping = new ConcurrentDictionary<string, ILiveDevice>();
        /// <summary>
        /// SN到设备信息请求状态的映射
        /// </summary>
        private ConcurrentDictionary<string, DeviceInfoRequestState> _deviceInfoRequestStates = new ConcurrentDictionary<string, DeviceInfoRequestState>();
        /// <summary>
        /// SN到设备密钥的映射
        /// </summary>
        private ConcurrentDictionary<string, byte[]> _snToKeyMapping = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// SN到设备网络信息的映射
        /// </summary>
        private ConcurrentDictionary<string, DeviceNetworksInfo> _snToNetworkInfoMapping = new ConcurrentDictionary<string, DeviceNetworksInfo>();
        /// <summary>
        /// 已收到过ARP数据包的设备IP集合
        /// </summary>
        private ConcurrentDictionary<string, bool> _observedArpSenderIps = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// 标记已丢弃首包的设备SN，首包可能是对上次设置IP的延迟响应
        /// </summary>
        private ConcurrentDictionary<string, bool> _firstArpPacketDiscarded = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Per-SN merge state for DeviceSearch enqueues; removed when a device goes offline and
        /// cleared on stop.
        /// </summary>
        private ConcurrentDictionary<string, DeviceSearchCoalesceState> _deviceSearchCoalesceBySn = new ConcurrentDictionary<string, DeviceSearchCoalesceState>();

        /// <summary>
        /// Per-SN allocation timing data, cleared together with the other per-run state in
        /// StopArpSearch.
        /// </summary>
        private ConcurrentDictionary<string, IpAllocationTimingState> _ipAllocationTimingBySn = new ConcurrentDictionary<string, IpAllocationTimingState>();

        /// <summary>
        /// Keyed by NIC MAC; filled by GetOrCreateStripeLocks.
        /// </summary>
        private ConcurrentDictionary<string, SemaphoreSlim[]> _networkIpAllocationStripeLocks = new ConcurrentDictionary<string, SemaphoreSlim[]>();

        /// <summary>
        /// Keyed by NIC MAC; filled by GetOrCreateStripeCursors.
        /// </summary>
        private ConcurrentDictionary<string, int[]> _networkIpAllocationStripeCursors = new ConcurrentDictionary<string, int[]>();
        /// <summary>
        /// Holds expiry times per IP; cleared in StopArpSearch.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _hotOccupiedIpCacheExpiry = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Created by each StartArpSearch and cancelled, awaited, disposed and nulled by
        /// StopArpSearch.
        /// </summary>
        private CancellationTokenSource _searchCancellationTokenSource;
        private Task _searchTask;

        /// <summary>
        /// Replaced by StartTimeoutCheckLoop and released in StopArpSearch alongside the search
        /// loop's source.
        /// </summary>
        private CancellationTokenSource _timeoutCheckCancellationTokenSource;
        private Task _timeoutCheckTask;

        /// <summary>
        /// 子网守卫实例：负责监听本机网段变化并维护网卡配置缓存
        /// </summary>
        private readonly SubnetHelper _subnetHelper = new SubnetHelper();

        /// <summary>
        /// 互斥标志：防止 OnNetworkInterfaceChanged 并发重入
        /// </summary>
        private volatile int _networkRestarting;

        /// <summary>
        /// Private so that Instance is the only way to build the service.
        /// </summary>
        private MacDeviceService()
        {
            MessageCenter.Instance.Subscribe("DeviceStatusChanged", OnDeviceStatusChangedClearFirstArpPacketDiscarded);
        }

        /// <summary>
        /// 设备状态改变时，如果设备变为离线，清除首包丢弃状态
        /// 确保设备重新上线后首包被正确丢弃
        /// </summary>
        private void OnDeviceStatusChangedClearFirstArpPacketDiscarded(object sender, MessageEventArgs e)
        {
            var device = e.Data as DeviceModel;
            if (device == null || string.IsNullOrWhiteSpace(device.Sn))
            {
                return;
            }

            if (device.Status != DeviceStatus.Offline)
            {
                return;
            }

            if (e.OldData is DeviceModel oldDevice && oldDevice.Status == DeviceStatus.Offline)
            {
                return;
            }

            if (_firstArpPacketDiscarded.TryRemove(device.Sn, out _))
            {
                Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"设备 {device.Sn} 离线，已清除首包丢弃状态（_firstArpPacketDiscarded），重新上线将再次丢弃首包");
            }

            if (_deviceSearchCoalesceBySn.TryRemove(device.Sn, out _))
            {
                Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"设备 {device.Sn} 离线，已清除 DeviceSearch 入队合并状态");
            }
        }

        /// <summary>
        /// 搜索设备主方法
        /// 发送ARP请求探测局域网中的设备，并启动网络变化监听
        /// </summary>
        /// <param name="deviceModelChangeCallback">设备状态变更回调</param>
        /// <param name="treeDeviceDic">树设备字典</param>
        public void SearchDevices(DeviceModelChangeCallback deviceModelChangeCallback, ConcurrentDictionary<string, TreeDeviceItemModel> treeDeviceDic)
        {
            // The caller's dictionary is kept by reference, so entries the service writes are
            // visible to the caller and vice versa.
            _treeDeviceDic = treeDeviceDic;
            _deviceModelChangeCallback = deviceModelChangeCallback;
            // Stopping first closes the cards and loops from any earlier call, so packet handlers
            // and loops are never doubled.
            StopSearchDevices();
            StartArpSearch();

            // 启动网络接口监听
            _subnetHelper.OnNetworkInterfaceChanged -= OnNetworkInterfaceChanged;
            _subnetHelper.OnNetworkInterfaceChanged += OnNetworkInterfaceChanged;

            // 启动网段变化监听：统一监听入口，刷新本地网卡配置缓存
            _subnetHelper.OnSubnetChanged -= OnLocalSubnetChanged;
            _subnetHelper.OnSubnetChanged += OnLocalSubnetChanged;
            _subnetHelper.StartMonitoring();
        }

        /// <summary>
        /// 启动ARP搜索，初始化网卡配置缓存与超时巡检
        /// </summary>
        private void StartArpSearch()
        {
            // The cache is refreshed before the loop because GetDeviceIPAddress below may read it.
            List<ILiveDevice> networkCards = GetNetworkCardList();
            RefreshNetworkInterfaceConfigCache();
            foreach (var networkDevice in networkCards)
            {
                // Cards without a MAC still get an entry, with a null IP, and are still opened, so
                // StopArpSearch will find and close them.
                if (networkDevice.MacAddress != null)
                {
                    deviceToIps[networkDevice] = GetDeviceIPAddress(networkDevice);
                }
                else
                {
                    deviceToIps[networkDevice] = null;
                }
                // Promiscuous mode with a 1000 ms read timeout, plus an "arp" filter so
                // Device_OnPacketArrival sees only ARP frames.
                networkDevice.Open(DeviceModes.Promiscuous, 1000);
                networkDevice.Filter = "arp";
                networkDevice.OnPacketArrival += Device_OnPacketArrival;
                networkDevice.StartCapture();
            }
            _searchCancellationTokenSource = new CancellationTokenSource();
            // Every ArpWaitTime ms, each captured card gets one discovery request. An exception in
            // a round is logged and the next round still runs; only cancellation ends the loop.
            _searchTask = Task.Run(async () =>
            {
                while (!_searchCancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        foreach (var networkDevice in networkCards)
                        {
                            if (_searchCancellationTokenSource.Token.IsCancellationRequested) break;
                            SendDiscoveryArpRequest(networkDevice);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "设备搜索过程中发生错误", ex);
                    }

                    try
                    {
                        await Task.Delay(ArpWaitTime, _searchCancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }, _searchCancellationTokenSource.Token);

            // The timeout loop is started only after the capture loop, so both share the same run.
            StartTimeoutCheckLoop();
        }
        
        /// <summary>
        /// 本地网段变化统一入口：负责刷新本地网卡配置缓存
        /// </summary>
        private void OnLocalSubnetChanged(object sender, EventArgs e)
        {
            // Errors are logged here instead of being thrown back into SubnetHelper's event.
            try
            {
                Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, "MacDeviceService检测到网段变化，刷新本地网卡配置缓存");
                RefreshNetworkInterfaceConfigCache();
                // ToList takes a snapshot of the cards, and each card's IP is recomputed from the
                // refreshed cache; cards without a MAC keep their previous value.
                foreach (var networkDevice in deviceToIps.Keys.ToList())
                {
                    if (networkDevice.MacAddress != null)
                    {
                        deviceToIps[networkDevice] = GetDeviceIPAddress(networkDevice);
                    }
                }

                // The message carries no data, so subscribers only learn that local configuration
                // changed and must re-read it themselves.
                MessageCenter.Instance.Publish("LocalNetworkConfigChanged", new MessageEventArgs(
                    "LocalNetworkConfigChanged",
                    null,
                    null,
                    null,
                    null
                ));
            }
            catch (Exception ex)
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "MacDeviceService处理网段变化失败", ex);
            }
        }



            /// <summary>
            /// CompareExchange sets the flag to 1 only if it was 0, so exactly one callback
            /// restarts the search at a time. Callbacks arriving during a restart are dropped, not
            /// queued, and the finally block reopens the gate even after a failure.
            /// </summary>
            private void OnNetworkInterfaceChanged(object sender, EventArgs e)
        {
            if (Interlocked.CompareExchange(ref _networkRestarting, 1, 0) != 0)
            {
                return; // 已有回调正在执行, 跳过
            }
            try
            {
                Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, "MacDeviceService检测到网络接口变化，重新启动ARP搜索");
                StopArpSearch();
                StartArpSearch();
            }
            catch (Exception ex)
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "MacDeviceService重新启动ARP搜索失败", ex);
            }
            finally 
            {
                Interlocked.Exchange(ref _networkRestarting, 0);
            }
        }

        /// <summary>
        /// 停止搜索设备，释放所有网络资源
        /// </summary>
        public void StopSearchDevices()
        {
            // ARP capture is stopped before the monitor is detached, so no restart from an
            // interface event can run afterwards.
            StopArpSearch();

            // 取消订阅并停止子网守卫监听
            _subnetHelper.OnNetworkInterfaceChanged -= OnNetworkInterfaceChanged;
            _subnetHelper.OnSubnetChanged -= OnLocalSubnetChanged;
            _subnetHelper.StopMonitoring();
        }


        /// <summary>
        /// 停止ARP搜索相关资源
        /// </summary>
        private void StopArpSearch()
        {
            // Both loops are cancelled before either is awaited so they wind down in parallel;
            // each wait is capped at ArpWaitTime, so stopping can take up to about 10 seconds.
            _searchCancellationTokenSource?.Cancel();
            _timeoutCheckCancellationTokenSource?.Cancel();

            try
            {
                // Waiting on a task whose token was already cancelled can throw; that is caught
                // and logged so the cleanup below still runs.
                _searchTask?.Wait(ArpWaitTime);
                _timeoutCheckTask?.Wait(ArpWaitTime);
            }
            catch (Exception ex)
            {
                Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "停止搜索设备时发生错误", ex);
            }

            _searchCancellationTokenSource?.Dispose();
            _searchCancellationTokenSource = null;
            _searchTask = null;
            _timeoutCheckCancellationTokenSource?.Dispose();
            _timeoutCheckCancellationTokenSource = null;
            _timeoutCheckTask = null;

            foreach (var device in deviceToIps.Keys)
            {
                try
                {

                    // Only cards that report Started are stopped and closed; a failure on one card
                    // is logged and the others are still handled.
                    if (device.Started)
                    {
                        device.StopCapture();
                        device.Close();
                    }

                }
                catch (Exception ex)
                {
                    Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "关闭网络卡时发生错误", ex);
                }
            }
            // Per-run state is cleared so the next StartArpSearch starts fresh; _treeDeviceDic,
            // the SN/MAC/IP mappings, the SN-to-card mapping and pending allocations are left as
            // they are.
            deviceToIps.Clear();
            _networkInterfaceConfigByMac.Clear();

            // 清空设备信息请求状态（重启 ARP 搜索时旧状态已无意义）
            _deviceInfoRequestStates.Clear();
            _snToKeyMapping.Clear();
            _snToNetworkInfoMapping.Clear();
            _ipOccupationInfos.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空 IP 地址占用信息（_ipOccupationInfos）");
            _observedArpSenderIps.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空 ARP 已观测发送方 IP 集合（_observedArpSenderIps）");
            _firstArpPacketDiscarded.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空首包丢弃状态（_firstArpPacketDiscarded）");
            _deviceSearchCoalesceBySn.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空 DeviceSearch 入队合并状态（_deviceSearchCoalesceBySn）");
            _networkIpAllocationStripeCursors.Clear();
            _networkIpAllocationStripeLocks.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空IP分配分片游标与分片锁");
            _hotOccupiedIpCacheExpiry.Clear();
            Log.NLogHelper.LogInfo(LogModuleType.brireriaGeneral, $"已清空热点占用缓存（_hotOccupiedIpCacheExpiry）");
            _ipAllocationTimingBySn.Clear();
        }

        /// <summary>
        /// 启动后台超时巡检线程（每5秒巡检一次）
        /// </summary>
        private void StartTimeoutCheckLoop()
        {
            // Any earlier loop is cancelled and its source disposed before the new source is
            // created, so only one timeout loop is running.
            _timeoutCheckCancellationTokenSource?.Cancel();
            _timeoutCheckCancellationTokenSource?.Dispose();
            _timeoutCheckCancellationTokenSource = new CancellationTokenSource();
            // Every ArpWaitTime ms it snapshots the SNs with ToList and calls
            // CheckAndUpdateTimeoutState for each one. Errors are logged and the loop keeps going
            // until cancelled.
            _timeoutCheckTask = Task.Run(async () =>
            {
                while (!_timeoutCheckCancellationTokenSource.Token.IsCancellationRequested)
                {
                    try
                    {
                        foreach (var sn in _deviceInfoRequestStates.Keys.ToList())
                        {
                            if (_timeoutCheckCancellationTokenSource.Token.IsCancellationRequested) break;
                            CheckAndUpdateTimeoutState(sn);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.NLogHelper.LogError(LogModuleType.brireriaGeneral, "超时巡检线程运行异常", ex);
                    }

                    try
                    {
                        await Task.Delay(ArpWaitTime, _timeoutCheckCancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }, _timeoutCheckCancellationTokenSource.Token);
        }

        /// <summary>
        /// 克隆设备网络信息对象，避免外部读取时遍历正在被并发写入的原始列表
        /// </summary>
        private DeviceNetworksInfo CloneDeviceNetworksInfo(DeviceNetworksInfo source)
        {
            // A null source yields an empty object rather than null, so callers never need a null
            // check.
            if (source == null)
            {
                return new DeviceNetworksInfo();
            }

            var target = new DeviceNetworksInfo();
            // A null Networks list is left at the new object's default; otherwise each entry is
            // copied field by field into a new ArpNetwork, so later changes to the source list or
            // its items do not reach the copy.
            if (source.Networks != null)
            {
                target.Networks = new List<ArpNetwork>();
                foreach (var network in source.Networks)
                {
                    target.Networks.Add(new ArpNetwork
                    {
                        Index = network.Index,
                        InterfaceType = network.InterfaceType,
                        State = network.State,
                        MAC = network.MAC,
                        Dhcp = network.Dhcp,
                        Ip = network.Ip,
                        SubnetMask = network.SubnetMask,
                        Gateway = network.Gateway,
                        IsNetworkModified = network.IsNetworkModified
                    });
                }
            }

            return target;
        }

        /// <summary>
        /// 按SN获取当前设备映射网卡的本地网络配置
        /// </summary>
        public bool TryGetLocalNetworkConfigBySn(string sn, out IPAddress localIp, out IPAddress subnetMask, out IPAddress gateway)
        {
            // The outputs are nulled first, so every false return leaves all three as null.
            localIp = null;
            subnetMask = null;
            gateway = null;

            try
            {
                if (string.IsNullOrWhiteSpace(sn))
                {
                    Log.NLogHelper.LogWarn(LogModuleType.brireriaGeneral, "TryGetLocalNetworkConfigBySn 失败: SN为空");
                    return false;
                }

                // The card is the one last mapped to this SN; the three lookups below go by that
                // card's MAC.
                if (!_snToLiveDeviceMapping.TryGetValue(sn, out var device) || device?.MacAddress is null)
                {
                    Log.NLogHelper.LogWarn(LogModuleType.brireriaGeneral, $"TryGetLocalNetworkConfigBySn 失败: 找不到SN为 {sn} 的 ILiveDevice 或其MAC地址");
                    return false;
                }

                localIp = GetDeviceIPAddress(device.MacAddress);
                subnetMask = GetDeviceSubnetMask(device.MacAddress);
                gateway = GetGatewayIPAddress(device.MacAddress);

                // Success needs only one of the three values, so a true result can still carry
                // null IP, mask or gateway, and callers must check each one.
                if (localIp == null && subnetMask == null && gateway == null)
                {
                    Log.NLogHelper.LogWarn(LogModuleType.brireriaGeneral, $"TryGetLocalNetworkConfigBySn 失败: SN={sn} 对应网卡未获取到本地IP、子网掩码和网关");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.NLogHelper.LogError($"TryGetLocalNetworkConfigBySn 异常: SN={sn}", ex);
                return false;
            }
        }
    }
}
