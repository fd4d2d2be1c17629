/*
 * Keeps one process-wide device tree (a root group, nested groups and devices) in step with the
 * local database and with LAN discovery. Init rebuilds the tree on a worker task from the stored
 * groups and DeviceManager's device models. SearchDevices opens one UDP listener and starts a send
 * loop that sends a search packet every SearchInterval; each reply updates the shared DeviceModel,
 * puts it in the tree, schedules a delayed save and may start an auto login, while the loop marks
 * silent devices offline after OfflineTimeout. _treeLock guards the tree shape and the
 * serial-number index, and Children collections are changed through UiDispatcherProvider. Group,
 * delete, login, rename and screen size operations write their results through to the database or
 * the device.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Base.MessageCenter;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.DAL.DbAccess;
using brireria.Core.Device.Discovery;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Util;
using Newtonsoft.Json;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// 设备列表服务：从本地库构建设备树（分组 + 设备），局域网 UDP 搜索（同时启动 ARP 搜索），
    /// 分组增删改，设备登录/退出、重命名、删除、批量操作与屏幕宽高。
    /// 设备本身保存在 DeviceManager 中，树节点引用同一个 DeviceModel。
    /// </summary>
    public class DeviceListService
    {
        /// <summary>
        /// 设备监听搜索包的端口，本机默认也在此端口接收回包
        /// </summary>
        public const int DefaultUdpSearchPort = 16600;

        /// <summary>
        /// 根分组 Id（设备的默认 DeviceGroupId）
        /// </summary>
        public const string RootGroupId = "Root";

        /// <summary>
        /// 搜索包发往的地址：默认为局域网广播；指向单个地址时只搜索该地址，不做 ARP 搜索
        /// </summary>
        public static IPEndPoint SearchEndPoint { get; set; } = new IPEndPoint(IPAddress.Broadcast, DefaultUdpSearchPort);

        /// <summary>
        /// 搜索包发送间隔
        /// </summary>
        public static TimeSpan SearchInterval { get; set; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// 超过此时长没有搜索回包的在线设备置为离线
        /// </summary>
        public static TimeSpan OfflineTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first access; with the private constructor,
        /// no other instance can exist.
        /// </summary>
        private static readonly Lazy<DeviceListService> _instance = new(() => new DeviceListService());
        public static DeviceListService Instance => _instance.Value;

        /// <summary>
        /// Guards rebuilding and reading the tree shape and the serial-number index.
        /// AddDeviceGroupModel reads Groups while holding it, so the order is _treeLock first and
        /// _groupsLock second; the shown code never takes them the other way round.
        /// </summary>
        private readonly object _treeLock = new();
        /// <summary>
        /// Guards loading and resetting the cached _groups list reference.
        /// </summary>
        private readonly object _groupsLock = new();
        /// <summary>
        /// Guards _udpClient, _searchCts and _useDefaultUdpPort, so that start, stop and restart of
        /// the listener and the send loop do not interleave.
        /// </summary>
        private readonly object _udpLock = new();
        /// <summary>
        /// Serial number to tree node, with one node per serial; it is also handed to the ARP
        /// search.
        /// </summary>
        private readonly ConcurrentDictionary<string, TreeDeviceItemModel> _treeDeviceDic = new();
        /// <summary>
        /// Used as a concurrent set of serial numbers waiting for the delayed save; the byte value
        /// carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _pendingPersistSns = new();
        private readonly IUdpPackageConvert _udpPackageConvert = new UdpPackageConvert();
        private readonly SubnetValidator _subnetValidator = new SubnetValidator();
        /// <summary>
        /// Null until Groups is first read; Init sets it back to null so the next read reloads it
        /// from the database.
        /// </summary>
        private List<DeviceGroupModel> _groups;
        /// <summary>
        /// Token source of the latest Init; a newer Init or CancelPendingInit cancels it, so an
        /// older Init's callback is dropped.
        /// </summary>
        private CancellationTokenSource _initCts;
        /// <summary>
        /// Non-null exactly while a send loop is running, which makes SearchDevices return early on
        /// repeated calls.
        /// </summary>
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// The current listener; the receive loop compares its own client with this field to tell
        /// whether it was replaced.
        /// </summary>
        private UdpClient _udpClient;
        private bool _useDefaultUdpPort;
        private bool _arpSearchStarted;
        /// <summary>
        /// 0 or 1, set through Interlocked, so that at most one delayed save is pending at a time.
        /// </summary>
        private int _persistScheduled;
        /// <summary>
        /// Replaced on every SearchDevices call and invoked after each UDP or ARP find with the
        /// current root.
        /// </summary>
        private Action<TreeGroupItemModel> _searchCallback;

        /// <summary>
        /// Starts with an empty Device root so DeviceTreeModel is never null before the first Init,
        /// and subscribes to status changes for the life of the process.
        /// </summary>
        private DeviceListService()
        {
            DeviceTreeModel = NewRoot(GroupType.Device);
            MessageCenter.Instance.Subscribe("DeviceStatusChanged", OnDeviceStatusChanged);
        }

        /// <summary>
        /// 当前设备树（根分组）
        /// </summary>
        public TreeGroupItemModel DeviceTreeModel { get; private set; }

        #region 初始化

        /// <summary>
        /// 启动时预先读入本地库中的设备与分组，首次 Init 时不再等待读库
        /// </summary>
        public void PreloadStartupSnapshot()
        {
            // Reading DeviceManager.Instance and Groups forces their lazy loading on a worker
            // thread; a failure is only logged and never reaches the caller.
            Task.Run(() =>
            {
                try
                {
                    _ = DeviceManager.Instance;
                    _ = Groups;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.DeviceService, "预加载设备列表失败", ex);
                }
            });
        }

        /// <summary>
        /// 由本地库构建设备树后回调；isDemo 时为虚拟分组与虚拟设备
        /// </summary>
        public void Init(bool isDemo = false, Action<TreeGroupItemModel> callback = null)
        {
            // Cancels any earlier Init first, so that among overlapping calls only the latest one
            // invokes its callback.
            CancelPendingInit();
            // Clearing the cache under its lock makes the Groups read inside BuildTree reload from
            // the database.
            lock (_groupsLock)
            {
                // 每次初始化都重新读取本地库中的分组
                _groups = null;
            }
            // The task captures its own local source, so it checks its own cancellation even after
            // a later Init replaces _initCts.
            var cts = new CancellationTokenSource();
            _initCts = cts;
            Task.Run(() =>
            {
                try
                {
                    // The tree is built and published into DeviceTreeModel even when this Init is
                    // cancelled; only the callback is skipped. For example, Init A followed
                    // quickly by Init B: A still builds, but only B's callback runs.
                    var tree = BuildTree(isDemo);
                    if (!cts.IsCancellationRequested)
                    {
                        callback?.Invoke(tree);
                    }
                }
                catch (Exception ex)
                {
                    // When building fails, the error is logged and the callback is not invoked.
                    NLogHelper.LogError(LogModuleType.DeviceService, "初始化设备列表失败", ex);
                }
            });
        }

        /// <summary>
        /// 取消尚未回调的 Init
        /// </summary>
        public void CancelPendingInit()
        {
            _initCts?.Cancel();
        }

        private List<DeviceGroupModel> Groups
        {
            get
            {
                lock (_groupsLock)
                {
                    // ??= reads the database once and then serves the cache; a null Entities
                    // becomes an empty list, and each entity is converted to a DeviceGroupModel.
                    return _groups ??= (DeviceGroupModelDBAccess.Instance.Entities ?? new List<DeviceGroupModelEntity>())
                        .Select(DeviceGroupModelConvert.DeviceGroupModelByDB).ToList();
                }
            }
        }

        /// <summary>
        /// Every root has Id and Name "Root" and Level 0; the group type separates the real tree
        /// from the demo tree.
        /// </summary>
        private static TreeGroupItemModel NewRoot(GroupType groupType)
        {
            return new TreeGroupItemModel(new DeviceGroupModel { Id = RootGroupId, Name = RootGroupId, Level = 0, Expand = true, GroupType = groupType });
        }

        private TreeGroupItemModel BuildTree(bool isDemo)
        {
            // Demo mode uses Virtual groups with VirtualDevice devices only; otherwise Device
            // groups with every device that is not virtual.
            var groupType = isDemo ? GroupType.Virtual : GroupType.Device;
            var groups = Groups;
            // The predicate compares two booleans: with isDemo true it keeps only VirtualDevice,
            // with false it keeps every other type.
            var devices = DeviceManager.Instance.QueryDeviceModels(x => (x.DeviceType == DeviceType.VirtualDevice) == isDemo);
            var root = NewRoot(groupType);
            lock (_treeLock)
            {
                // The map includes the root, so a group or device whose parent id is "Root"
                // attaches to it directly.
                var nodes = new Dictionary<string, TreeGroupItemModel> { [RootGroupId] = root };
                // First pass: create a node for every group, so the second pass can find any
                // parent whatever order the groups come in.
                foreach (var group in groups.Where(x => x.GroupType == groupType).OrderBy(x => x.Level).ThenBy(x => x.OrderIndex))
                {
                    nodes[group.Id] = new TreeGroupItemModel(group);
                }
                // Second pass: attach nodes in Level then OrderIndex order, so siblings keep their
                // OrderIndex order. A group whose Pid is null or names an unknown group goes under
                // the root.
                foreach (var group in groups.Where(x => x.GroupType == groupType).OrderBy(x => x.Level).ThenBy(x => x.OrderIndex))
                {
                    // 父分组不存在时挂到根下
                    (group.Pid != null && nodes.TryGetValue(group.Pid, out var parent) ? parent : root).Children.Add(nodes[group.Id]);
                }

                // The index is rebuilt from scratch, so devices that are not in this tree leave
                // it.
                _treeDeviceDic.Clear();
                foreach (var device in devices.OrderBy(x => x.OrderIndex))
                {
                    var parent = device.DeviceGroupId != null && nodes.TryGetValue(device.DeviceGroupId, out var node) ? node : root;
                    // A device's level is one more than its parent's: 1 at the root, 2 inside a
                    // level 1 group.
                    var item = new TreeDeviceItemModel(device, parent.Level + 1);
                    parent.Children.Add(item);
                    _treeDeviceDic[device.Sn] = item;
                }

                // The new root is published under the lock only after it is complete, so AddToTree
                // sees either the whole old tree or the whole new one.
                DeviceTreeModel = root;
            }
            return root;
        }

        #endregion

        #region 搜索

        /// <summary>
        /// 开始局域网搜索：周期发送 UDP 搜索包，收到回包后更新设备并回调设备树；
        /// 搜索地址为广播时同时启动 ARP 搜索（IP 未设置的设备）。
        /// </summary>
        public void SearchDevices(Action<TreeGroupItemModel> callback)
        {
            // Set before the running check, so a second call while a search is running only
            // redirects where results go.
            _searchCallback = callback;
            lock (_udpLock)
            {
                // Called on every start, so the listener is reopened after StopSearch disposed it.
                EnsureUdpListener(DefaultUdpSearchPort);
                if (_searchCts != null)
                {
                    // This return also skips starting the ARP search below, so ARP starts only
                    // together with a new send loop.
                    return;
                }
                _searchCts = new CancellationTokenSource();
                var token = _searchCts.Token;
                // The loop runs on the thread pool until StopSearch cancels this token.
                Task.Run(() => SearchLoopAsync(token));
            }

            // ARP search runs only when packets go to the broadcast address; pointing
            // SearchEndPoint at one host leaves it off.
            if (SearchEndPoint.Address.Equals(IPAddress.Broadcast))
            {
                // Recorded so StopSearch stops the ARP search only if it was started here.
                _arpSearchStarted = true;
                MacDeviceService.Instance.SearchDevices(OnArpDeviceFound, _treeDeviceDic);
            }
        }

        /// <summary>
        /// 停止搜索并关闭 UDP 监听
        /// </summary>
        public static void StopSearchDevices()
        {
            // Static entry point that forwards to the singleton.
            Instance.StopSearch();
        }

        private void StopSearch()
        {
            lock (_udpLock)
            {
                // Cancelling ends the send loop at its next delay. Disposing the client makes the
                // pending ReceiveAsync throw ObjectDisposedException, which ends the receive loop.
                _searchCts?.Cancel();
                // Cleared so the next SearchDevices starts a fresh loop.
                _searchCts = null;
                _udpClient?.Dispose();
                _udpClient = null;
            }
            // Stops ARP only if this service started it, and resets the flag so a later stop does
            // not repeat the call.
            if (_arpSearchStarted)
            {
                _arpSearchStarted = false;
                MacDeviceService.Instance.StopSearchDevices();
            }
        }

        /// <summary>
        /// UDP 回包监听是否占用了默认端口（16600）；默认端口被占用时监听在随机端口上
        /// </summary>
        public bool GetUseDefaultUdpSearchListenerPort()
        {
            // Opens the listener if there is none, so the answer reflects an actual bind attempt.
            // If RestartUdpListener already bound another port, that bind's flag is returned.
            lock (_udpLock)
            {
                EnsureUdpListener(DefaultUdpSearchPort);
                return _useDefaultUdpPort;
            }
        }

        /// <summary>
        /// 在指定端口上重新打开 UDP 监听
        /// </summary>
        public void RestartUdpListener(int port)
        {
            // The old client is disposed before the new bind so the same port can be bound again;
            // its receive loop exits on the dispose.
            lock (_udpLock)
            {
                _udpClient?.Dispose();
                _udpClient = null;
                EnsureUdpListener(port);
            }
        }

        /// <summary>
        /// Callers hold _udpLock. An existing client is kept even when it is bound to a different
        /// port.
        /// </summary>
        private void EnsureUdpListener(int port)
        {
            if (_udpClient != null)
            {
                return;
            }

            UdpClient client;
            try
            {
                client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                // True only for 16600; for example, a successful RestartUdpListener(17000) sets it
                // to false.
                _useDefaultUdpPort = port == DefaultUdpSearchPort;
            }
            catch (SocketException ex)
            {
                NLogHelper.LogWarn(LogModuleType.DeviceDiscover, $"UDP 端口 {port} 被占用，改用随机端口: {ex.Message}");
                // Port 0 lets the system choose a free port; if this bind also fails, the
                // exception is not caught here.
                client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                _useDefaultUdpPort = false;
            }
            // Needed so the send loop may address the broadcast endpoint.
            client.EnableBroadcast = true;
            _udpClient = client;
            // Each receive loop is bound to one client instance, which is how it detects
            // replacement.
            Task.Run(() => ReceiveLoopAsync(client));
        }

        private async Task SearchLoopAsync(CancellationToken token)
        {
            // The search packet is built once and reused every round.
            var package = _udpPackageConvert.OnCreatePackage();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Read into a local so a concurrent stop or restart cannot set it to null
                    // during the round; sending on a disposed client throws
                    // ObjectDisposedException, which is caught below.
                    var client = _udpClient;
                    if (client != null)
                    {
                        await client.SendAsync(package, package.Length, SearchEndPoint).ConfigureAwait(false);
                        // Besides SearchEndPoint, each configured search IP gets the packet
                        // unicast on the same port; entries that do not parse as addresses are
                        // skipped.
                        foreach (var ip in DeviceManager.Instance.SearchIps)
                        {
                            if (IPAddress.TryParse(ip, out var address))
                            {
                                await client.SendAsync(package, package.Length, new IPEndPoint(address, SearchEndPoint.Port)).ConfigureAwait(false);
                            }
                        }
                    }
                    // Runs every round even without a client, but is skipped in a round whose send
                    // threw.
                    MarkTimedOutDevicesOffline();
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    NLogHelper.LogWarn(LogModuleType.DeviceDiscover, $"发送搜索包失败: {ex.Message}");
                }

                try
                {
                    // The delay observes the token, so a stop ends the loop without waiting out
                    // the interval.
                    await Task.Delay(SearchInterval, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Loops until its client is disposed or replaced; errors on one packet do not stop it.
        /// </summary>
        private async Task ReceiveLoopAsync(UdpClient client)
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await client.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    // A different current client means this one was replaced, so this loop ends;
                    // otherwise the error is treated as passing.
                    if (_udpClient != client)
                    {
                        return;
                    }
                    // Windows 下对端不可达时会抛 ConnectionReset，继续接收
                    NLogHelper.LogDebug(LogModuleType.DeviceDiscover, $"接收搜索回包异常: {ex.SocketErrorCode}");
                    continue;
                }

                try
                {
                    // An empty parse result means the packet has no usable payload, and it is
                    // ignored.
                    var json = _udpPackageConvert.OnParsePackage(received.Buffer);
                    if (string.IsNullOrEmpty(json))
                    {
                        continue;
                    }
                    var searchResult = JsonConvert.DeserializeObject<SearchResultDeviceModel>(json);
                    // Replies without a serial number are dropped, because the serial is the key
                    // in the index and in DeviceManager.
                    if (!string.IsNullOrWhiteSpace(searchResult?.sn))
                    {
                        OnDeviceFound(searchResult, received.RemoteEndPoint);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.DeviceDiscover, "处理搜索回包失败", ex);
                }
            }
        }

        /// <summary>
        /// 一个搜索回包：新设备加入列表，已知设备刷新地址与端口；离线等状态的设备置为在线未登录
        /// </summary>
        private void OnDeviceFound(SearchResultDeviceModel result, IPEndPoint from)
        {
            // For an unknown serial, DeviceManager is asked to register it as IP-not-set and the
            // lookup is repeated; if it is still missing, the reply is dropped.
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(result.sn, out var device))
            {
                DeviceManager.Instance.TryMarkDeviceIpNotSet(result.sn, result.modelId, result.aliasName);
                if (!DeviceManager.Instance.QueryDeviceModelsBySn(result.sn, out device))
                {
                    return;
                }
                NLogHelper.LogInfo(LogModuleType.DeviceDiscover, $"发现新设备 {result.sn}");
            }

            var ip = result.ipBeans?.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ip))?.ip ?? from.Address.ToString();
            device.IpAddress = ip;
            device.IpBeans = result.ipBeans;
            // An empty alias in the reply keeps the stored alias.
            device.AliasName = string.IsNullOrEmpty(result.aliasName) ? device.AliasName : result.aliasName;
            device.ProductName = result.productName;
            device.Platform = result.platform;
            device.Key = result.key;
            device.DisplayWidth = result.width;
            device.DisplayHeight = result.height;
            device.MaxWidth = result.maxWidth;
            device.FtpPort = result.ftpPort;
            device.TcpPort = result.tcpPort;
            device.SyssetFtpPort = result.syssetFtpPort;
            device.SyssetTcpPort = result.syssetTcpPort;
            device.TerminalEntrancePortHttps = result.terminalEntrancePortHttps;
            device.TerminalEntrancePortWebSocket = result.terminalEntrancePortWebSocket;
            device.ModelId = result.modelId;
            device.Privacy = result.privacy;
            // A loopback sender always counts as valid; otherwise the chosen IP must lie in a
            // local subnet.
            device.IsIpValid = IPAddress.IsLoopback(from.Address) || _subnetValidator.IsIpInLocalSubnet(ip);
            // UDP 回包时间（UTC），ARP 搜索据此判断设备是否刚有回包
            device.TimeOfDiscovery = DateTime.UtcNow;
            // Any device that answers over UDP is stored as a common device.
            device.DeviceType = DeviceType.CommonDevice;

            // 设备变为在线（未登录）时自动登录；已在线的设备（含退出登录后）不再自动登录
            var cameOnline = device.Status is DeviceStatus.NotVisible or DeviceStatus.Offline or DeviceStatus.IPNotSet;
            // Only NotVisible, Offline or IPNotSet devices become OnlineNotLogged. For example, an
            // Offline device moves to OnlineNotLogged and gets an auto login check, while a Logged
            // one keeps its status and gets none.
            if (cameOnline)
            {
                DeviceManager.Instance.UpdateDeviceStatusInfo(device.Sn, new DeviceUpdateModel(DeviceStatus.OnlineNotLogged));
                // A device that had a reboot mark and answers again has the mark cleared.
                ClearRebootAction(device.Sn);
            }

            // For a known device this returns the existing node; the UI is then told to refresh
            // its properties.
            var item = AddToTree(device);
            UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);
            // Saving is delayed and merged with other replies instead of writing on every packet.
            SchedulePersist(device.Sn);
            if (cameOnline)
            {
                // Auto login starts only after the status, tree and save steps above.
                AutoLoginHelper.Instance.CheckAndAutoLogin(device);
            }
            // Called once per handled reply, so a steady device triggers it about once per
            // SearchInterval.
            _searchCallback?.Invoke(DeviceTreeModel);
        }

        /// <summary>
        /// ARP 搜索发现的 IP 未设置设备
        /// </summary>
        private void OnArpDeviceFound(DeviceModel found)
        {
            // Only a device that DeviceManager does not yet know gets the ARP address fields
            // copied; a known device is only added to the tree, with no status change and no save.
            if (!DeviceManager.Instance.QueryDeviceModelsBySn(found.Sn, out var device))
            {
                DeviceManager.Instance.TryMarkDeviceIpNotSet(found.Sn, found.ModelId, found.AliasName);
                if (!DeviceManager.Instance.QueryDeviceModelsBySn(found.Sn, out device))
                {
                    return;
                }
                device.IpAddress = found.IpAddress;
                device.IsIpValid = found.IsIpValid;
            }
            AddToTree(device);
            _searchCallback?.Invoke(DeviceTreeModel);
        }

        private void MarkTimedOutDevicesOffline()
        {
            // UTC, matching how TimeOfDiscovery is stamped on each reply.
            var now = DateTime.UtcNow;
            // Selects non-virtual devices whose status lies strictly between Offline and IPNotSet
            // in enum order and whose last reply is older than OfflineTimeout; for example, a
            // reply 16 s ago with the 15 s default is selected.
            foreach (var device in DeviceManager.Instance.QueryDeviceModels(x =>
                         x.Status is > DeviceStatus.Offline and < DeviceStatus.IPNotSet && x.DeviceType != DeviceType.VirtualDevice
                         && now - x.TimeOfDiscovery > OfflineTimeout))
            {
                NLogHelper.LogInfo(LogModuleType.DeviceDiscover, $"设备 {device.Sn} 超过 {OfflineTimeout.TotalSeconds}s 没有搜索回包，置为离线");
                // Also clears the login state (isLogin false).
                DeviceManager.Instance.UpdateDeviceStatusInfo(device.Sn, new DeviceUpdateModel(DeviceStatus.Offline, isLogin: false));
            }
        }

        /// <summary>
        /// 设备加入当前树（其分组下，没有时在根下）与树的索引；已在索引中时返回原节点
        /// </summary>
        public TreeDeviceItemModel AddToTree(DeviceModel device)
        {
            // Assigned under the lock and used after it is released.
            TreeGroupItemModel parent;
            TreeDeviceItemModel item;
            lock (_treeLock)
            {
                // A device already in the index keeps its node, even if its group has changed
                // since then.
                if (_treeDeviceDic.TryGetValue(device.Sn, out var existing))
                {
                    return existing;
                }
                // A null or unknown group id places the device under the root.
                parent = FindGroup(DeviceTreeModel, device.DeviceGroupId) ?? DeviceTreeModel;
                item = new TreeDeviceItemModel(device, parent.Level + 1);
                // The index entry exists before the node is added to Children, which happens after
                // the lock is released.
                _treeDeviceDic[device.Sn] = item;
            }
            // 界面线程上修改树，不在持锁时等待界面线程
            UiDispatcherProvider.Invoke(() => parent.Children.Add(item));
            return item;
        }

        private void OnDeviceStatusChanged(object sender, MessageEventArgs e)
        {
            // A null Sn is looked up as "" because ConcurrentDictionary throws on a null key.
            if (e.Data is not DeviceModel device || !_treeDeviceDic.TryGetValue(device.Sn ?? "", out var item))
            {
                return;
            }
            UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);
        }

        /// <summary>
        /// 查询树中的设备
        /// </summary>
        public IEnumerable<TreeDeviceItemModel> QueryTreeDevice(Func<TreeDeviceItemModel, bool> predicate)
        {
            // Returns a snapshot list, so callers can iterate while the index changes.
            return _treeDeviceDic.Values.Where(predicate).ToList();
        }

        #endregion

        #region 保存

        /// <summary>
        /// Delays saving so that bursts merge. For example, replies for A, B, A within two seconds
        /// leave {A, B} pending, start one timer, and each is saved once when it fires.
        /// </summary>
        private void SchedulePersist(string sn)
        {
            _pendingPersistSns[sn] = 0;
            // Only the first caller since the last firing starts a timer.
            if (Interlocked.Exchange(ref _persistScheduled, 1) == 0)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    // The flag is reset before saving, so a serial added during the save starts a
                    // new timer instead of waiting for an unrelated one.
                    Interlocked.Exchange(ref _persistScheduled, 0);
                    PersistPending();
                });
            }
        }

        private void PersistPending()
        {
            // Works on a key snapshot; TryRemove lets only one of the timer and a flush save a
            // given serial.
            foreach (var sn in _pendingPersistSns.Keys.ToList())
            {
                if (_pendingPersistSns.TryRemove(sn, out _))
                {
                    DeviceManager.Instance.SaveDeviceModelBySn(sn);
                }
            }
        }

        /// <summary>
        /// 立即写入待保存的设备，最多等待 timeout
        /// </summary>
        public async Task FlushPendingDevicePersistAsync(TimeSpan timeout)
        {
            try
            {
                // WaitAsync only stops waiting at the timeout; the save itself keeps running in
                // the background.
                await Task.Run(PersistPending).WaitAsync(timeout).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Only a timeout is swallowed; other exceptions from saving reach the caller.
                NLogHelper.LogWarn(LogModuleType.DeviceService, $"写入待保存设备超时 {timeout.TotalMilliseconds}ms");
            }
        }

        #endregion

        #region 分组

        /// <summary>
        /// Depth-first search through group nodes by Id, skipping device nodes; a null root or id
        /// gives null.
        /// </summary>
        private static TreeGroupItemModel FindGroup(TreeGroupItemModel root, string id)
        {
            if (root == null || id == null)
            {
                return null;
            }
            if (root.Id == id)
            {
                return root;
            }
            foreach (var child in root.Children.OfType<TreeGroupItemModel>())
            {
                var found = FindGroup(child, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// 在 parent 下新建分组，保存后回调设备树
        /// </summary>
        public void AddDeviceGroupModel(TreeGroupItemModel parent, string name, GroupType groupType, Action<TreeGroupItemModel> callback)
        {
            // The new group goes last among its siblings. For example, a level 0 parent with three
            // children gives Level 1 and OrderIndex 3.
            var group = new DeviceGroupModel
            {
                Id = Guid.NewGuid().ToString(),
                Pid = parent.Id,
                Name = name,
                Level = parent.Level + 1,
                Expand = true,
                GroupType = groupType,
                OrderIndex = parent.Children.Count,
            };
            // Written to the database first, so a failed write throws before the cache or tree
            // change.
            DeviceGroupModelDBAccess.Instance.AddOrUpdate(DeviceGroupModelConvert.DeviceGroupModelToDB(group));
            lock (_treeLock)
            {
                // The Groups getter takes _groupsLock while _treeLock is held.
                Groups.Add(group);
                // The parent is looked up by Id in the current tree, because Init may have
                // replaced the tree the passed node belongs to; it falls back to the root.
                var node = FindGroup(DeviceTreeModel, parent.Id) ?? DeviceTreeModel;
                // Invoke waits for the UI thread, so the node is in place before the callback
                // runs.
                UiDispatcherProvider.Invoke(() => node.Children.Add(new TreeGroupItemModel(group)));
            }
            // The callback runs outside the lock with the current root.
            callback?.Invoke(DeviceTreeModel);
        }

        /// <summary>
        /// 解散分组：分组下的设备与子分组移到上一级，分组删除
        /// </summary>
        public void RemoveDeviceGroupModel(string id, Action<TreeGroupItemModel> callback)
        {
            lock (_treeLock)
            {
                // Both the tree node and the cached group must exist; for the root or an unknown
                // id, only the callback runs.
                var node = FindGroup(DeviceTreeModel, id);
                var group = Groups.FirstOrDefault(x => x.Id == id);
                if (node != null && group != null)
                {
                    // Children move to the dissolved group's parent, or to the root if that parent
                    // is missing.
                    var parent = FindGroup(DeviceTreeModel, group.Pid) ?? DeviceTreeModel;
                    // First pass updates the models. Devices get the new group id and are saved;
                    // subgroups get the new Pid, which SetLevel persists.
                    foreach (var child in node.Children.ToList())
                    {
                        if (child is TreeDeviceItemModel device)
                        {
                            device.DeviceModel.DeviceGroupId = parent.Id;
                            DeviceManager.Instance.SaveDeviceModelBySn(device.SN);
                        }
                        else if (child is TreeGroupItemModel subGroup)
                        {
                            subGroup.Group.Pid = parent.Id;
                        }
                        // Children take the parent's level plus one, and deeper levels follow. For
                        // example, dissolving a level 1 group under the root moves its level 2
                        // devices and subgroups to level 1 and their children to level 2.
                        SetLevel(child, parent.Level + 1);
                    }
                    // Second pass, on the UI thread: the group node is removed, then its children
                    // are appended after the parent's existing children.
                    UiDispatcherProvider.Invoke(() =>
                    {
                        parent.Children.Remove(node);
                        foreach (var child in node.Children.ToList())
                        {
                            node.Children.Remove(child);
                            parent.Children.Add(child);
                        }
                    });
                    // The cached group and its database row are removed only after the tree has
                    // changed.
                    Groups.Remove(group);
                    DeviceGroupModelDBAccess.Instance.Delete(x => x.Id == id);
                }
            }
            callback?.Invoke(DeviceTreeModel);
        }

        /// <summary>
        /// Recurses through the subtree. Each group's level is written to the database, which also
        /// stores a Pid changed just before; device nodes only get their in-memory level.
        /// </summary>
        private static void SetLevel(TreeItemModel item, int level)
        {
            item.Level = level;
            if (item is TreeGroupItemModel group)
            {
                group.Group.Level = level;
                DeviceGroupModelDBAccess.Instance.AddOrUpdate(DeviceGroupModelConvert.DeviceGroupModelToDB(group.Group));
                foreach (var child in group.Children)
                {
                    SetLevel(child, level + 1);
                }
            }
        }

        /// <summary>
        /// 保存分组的名称与展开状态
        /// </summary>
        public void UpdateDeviceGroupModel(TreeGroupItemModel model)
        {
            // Ignores null items, items without a group, and the root, which is not stored in the
            // database.
            if (model?.Group == null || model.Id == RootGroupId)
            {
                return;
            }
            DeviceGroupModelDBAccess.Instance.AddOrUpdate(DeviceGroupModelConvert.DeviceGroupModelToDB(model.Group));
        }

        /// <summary>
        /// 同类分组中是否已有另一个同名分组（名称忽略首尾空格）
        /// </summary>
        public static bool CheckGroupNameExists(TreeItemModel deviceGroup)
        {
            if (deviceGroup == null)
            {
                return false;
            }
            // An item that is not a group node is checked against Device groups.
            var groupType = (deviceGroup as TreeGroupItemModel)?.GroupType ?? GroupType.Device;
            var name = deviceGroup.Name?.Trim();
            // Excludes the item itself by Id and compares trimmed names ordinally. For example,
            // "Group1 " matches "Group1", but "group1" does not.
            return Instance.Groups.Any(x => x.GroupType == groupType && x.Id != deviceGroup.Id && string.Equals(x.Name?.Trim(), name, StringComparison.Ordinal));
        }

        /// <summary>
        /// 新分组的名称：同类分组中 "Group{n}" 的最大序号加 1
        /// </summary>
        public static string GetMaxName(GroupType groupType, string pid)
        {
            // Only names matching Group plus digits exactly count. For example, Group1, Group3 and
            // Lobby give Group4; with no match the result is Group1.
            var max = 0;
            foreach (var group in Instance.Groups.Where(x => x.GroupType == groupType))
            {
                var match = Regex.Match(group.Name ?? "", @"^Group(\d+)$");
                if (match.Success && int.TryParse(match.Groups[1].Value, out var number))
                {
                    max = Math.Max(max, number);
                }
            }
            return "Group" + (max + 1);
        }

        #endregion

        #region 设备删除

        /// <summary>
        /// 从列表与本地库中删除设备；设备在内存中置为未发现，再次被搜索到时重新加入
        /// </summary>
        public void RemoveDeviceModelBySn(TreeDeviceItemModel device)
        {
            // The index entry and the parent are taken under the lock; the UI removal happens
            // after it is released.
            var sn = device.SN;
            TreeGroupItemModel parent;
            lock (_treeLock)
            {
                _treeDeviceDic.TryRemove(sn, out _);
                parent = FindParent(DeviceTreeModel, device);
            }
            // A device that is not in the current tree, for example after a rebuild, is not
            // removed from the UI.
            if (parent != null)
            {
                UiDispatcherProvider.Invoke(() => parent.Children.Remove(device));
            }
            // Drops any delayed save for this serial before its row is deleted.
            _pendingPersistSns.TryRemove(sn, out _);
            new DataAccessBase<DeviceModelEntity>().Delete(x => x.Sn == sn);
            // NotVisible is one of the statuses OnDeviceFound treats as coming online, so the
            // device is added back and checked for auto login on its next reply.
            DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.NotVisible, isLogin: false));
            NLogHelper.LogInfo(LogModuleType.DeviceService, $"删除设备 {sn}");
        }

        /// <summary>
        /// Depth-first search by reference for the group whose Children directly hold the item;
        /// null if none does.
        /// </summary>
        private static TreeGroupItemModel FindParent(TreeGroupItemModel root, TreeItemModel item)
        {
            if (root.Children.Contains(item))
            {
                return root;
            }
            foreach (var child in root.Children.OfType<TreeGroupItemModel>())
            {
                var found = FindParent(child, item);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// 删除分组（含子分组）下所有离线设备
        /// </summary>
        public void RemoveOfflineDevicesInGroup(TreeGroupItemModel group)
        {
            if (group == null)
            {
                return;
            }
            // Iterates over a copy because RemoveDeviceModelBySn removes nodes from Children.
            foreach (var child in group.Children.ToList())
            {
                if (child is TreeGroupItemModel subGroup)
                {
                    RemoveOfflineDevicesInGroup(subGroup);
                }
                else if (child is TreeDeviceItemModel device && device.Status == DeviceStatus.Offline)
                {
                    RemoveDeviceModelBySn(device);
                }
            }
        }

        /// <summary>
        /// 批量删除离线设备，非离线设备不删除
        /// </summary>
        public List<DeviceOperationResult> BatchRemoveOfflineDevices(List<TreeDeviceItemModel> devices)
        {
            var results = new List<DeviceOperationResult>();
            // A null list gives an empty result. Each device gets its own result, so one failure
            // does not stop the others.
            foreach (var device in devices ?? new List<TreeDeviceItemModel>())
            {
                var result = new DeviceOperationResult { Sn = device.SN, DeviceName = device.Name };
                try
                {
                    if (device.Status == DeviceStatus.Offline)
                    {
                        RemoveDeviceModelBySn(device);
                        result.Success = true;
                    }
                    else
                    {
                        // Non-offline devices are reported as failed with this code, not removed.
                        result.FailReason = "Device_NotOffline";
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.DeviceService, $"删除设备 {device.SN} 失败", ex);
                    result.FailReason = "Common_DeleteFailed";
                }
                results.Add(result);
            }
            return results;
        }

        #endregion

        #region 登录

        /// <summary>
        /// 登录设备（同步），成功时保存密码、版本与能力集并置为已登录
        /// </summary>
        public ConnectResult Connect(bool autoLogin, string password, DeviceModel deviceModel)
        {
            // Runs the blocking connect and applies its success effects before the result goes to
            // auto login.
            var result = OnConnectResult(deviceModel, new DeviceControlRepositories(deviceModel).AuthRepository.Connect(autoLogin, password), autoLogin, password);
            // A login by hand is recorded like an automatic one, so the device logs in again by itself after a restart.
            AutoLoginHelper.Instance.HandleLoginResult(deviceModel.Sn, result, false);
            return result;
        }

        public async Task<ConnectResult> ConnectAsync(bool autoLogin, string password, DeviceModel deviceModel)
        {
            // Unlike Connect, this path does not report the result to AutoLoginHelper.
            var result = await new DeviceControlRepositories(deviceModel).AuthRepository.ConnectAsync(autoLogin, password).ConfigureAwait(false);
            return OnConnectResult(deviceModel, result, autoLogin, password);
        }

        private ConnectResult OnConnectResult(DeviceModel deviceModel, ConnectResult result, bool autoLogin, string password)
        {
            // Only ConnectSuccess counts as success; any other result, including null, is just
            // logged by type name.
            if (result is ConnectSuccess success)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceService, $"设备 {deviceModel.Sn} 登录成功");
                // The DeviceManager copy is updated too, because the passed model may be a
                // different instance.
                if (DeviceManager.Instance.QueryDeviceModelsBySn(deviceModel.Sn, out var listed))
                {
                    listed.Password = password;
                    listed.AutoLogin = autoLogin;
                }
                deviceModel.Password = password;
                deviceModel.AutoLogin = autoLogin;
                deviceModel.Token = success.Token;
                // Sets status Logged with the token and user name, marks the device as logged in,
                // and stores firmware version and supported-function data.
                DeviceManager.Instance.UpdateDeviceStatusInfo(deviceModel.Sn, new DeviceUpdateModel(DeviceStatus.Logged, success.Token, success.UserName, true)
                {
                    FirmwareVersionInfo = success.VersionInfo,
                    SupportedFunctionConfig = success.SFConfig,
                });
                // Saved after the status update, so the stored record includes the new login data.
                DeviceManager.Instance.SaveDeviceModelBySn(deviceModel.Sn);
                ClearRebootAction(deviceModel.Sn);
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.DeviceService, $"设备 {deviceModel.Sn} 登录失败: {result?.GetType().Name}");
            }
            return result;
        }

        /// <summary>
        /// 重启的设备回来了（重新搜到或登录上）：清除重启标记
        /// </summary>
        private static void ClearRebootAction(string sn)
        {
            // Only a Reboot action is cleared; other pending actions stay.
            if (DeviceManager.Instance.GetDeviceAction(sn) == DeviceAction.Reboot)
            {
                DeviceManager.Instance.UpdateDeviceAction(sn, DeviceAction.None);
            }
        }

        /// <summary>
        /// 退出登录：清除 token，设备置为在线未登录，不再自动登录
        /// </summary>
        public void LoginOut(DeviceModel deviceModel)
        {
            // Disconnects first, then records the logout with auto login and saves, in that order.
            new DeviceControlRepositories(deviceModel).AuthRepository.DisConnect();
            AutoLoginHelper.Instance.UpdateLogoutStatus(deviceModel.Sn);
            DeviceManager.Instance.SaveDeviceModelBySn(deviceModel.Sn);
            NLogHelper.LogInfo(LogModuleType.DeviceService, $"设备 {deviceModel.Sn} 退出登录");
        }

        /// <summary>
        /// 批量退出登录
        /// </summary>
        public List<DeviceOperationResult> BatchLogout(List<DeviceModel> devices)
        {
            var results = new List<DeviceOperationResult>();
            foreach (var device in devices ?? new List<DeviceModel>())
            {
                // The result is named by AliasName, while batch removal uses the tree node's Name.
                var result = new DeviceOperationResult { Sn = device.Sn, DeviceName = device.AliasName };
                try
                {
                    LoginOut(device);
                    result.Success = true;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.DeviceService, $"设备 {device.Sn} 退出登录失败", ex);
                    result.FailReason = "Device_logoutFailed";
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// 切换语言后刷新设备节点的显示
        /// </summary>
        public void UpdateLoginStateFromLanguage()
        {
            // Posts one asynchronous refresh per indexed node so displayed text is rebuilt in the
            // new language.
            foreach (var item in _treeDeviceDic.Values)
            {
                UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);
            }
        }

        public bool IsDeviceAutoLogining(string sn)
        {
            // A pending result task means an auto login is still queued or running.
            return AutoLoginHelper.Instance.GetPendingLoginResult(sn) != null;
        }

        /// <summary>
        /// 设备正在自动登录时登记回调（同一 tag 只保留最后一个），返回是否正在自动登录
        /// </summary>
        public bool CheckDeviceIsAutoLoginingAndCallback(string sn, Action<bool> loginCallback, string actionTag)
        {
            return AutoLoginHelper.Instance.IsAutoLoginWaitingOrRunning(sn, loginCallback, actionTag);
        }

        /// <summary>
        /// 正在进行的自动登录的结果；没有时为 null
        /// </summary>
        public Task<ConnectResult> GetPendingAutoLoginResult(string sn)
        {
            return AutoLoginHelper.Instance.GetPendingLoginResult(sn);
        }

        #endregion

        #region 名称与宽高

        /// <summary>
        /// 修改设备名称：设备确认后更新本地名称并保存，callback 收到设备的回复（ResultData&lt;object&gt;）
        /// </summary>
        public void Rename(DeviceModel deviceModel, string aliasName, Action<object> callback)
        {
            // The callback runs when the device answers; local names change only on success, and
            // the caller's callback always gets the result.
            new DeviceControlRepositories(deviceModel).AuthRepository.ModifyScreenUserInfo(result =>
            {
                if (result.IsSuccess)
                {
                    deviceModel.AliasName = aliasName;
                    // Both the passed model and the DeviceManager copy get the new name before
                    // saving.
                    if (DeviceManager.Instance.QueryDeviceModelsBySn(deviceModel.Sn, out var listed))
                    {
                        listed.AliasName = aliasName;
                    }
                    DeviceManager.Instance.SaveDeviceModelBySn(deviceModel.Sn);
                    if (_treeDeviceDic.TryGetValue(deviceModel.Sn, out var item))
                    {
                        UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);
                    }
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.DeviceService, $"设备 {deviceModel.Sn} 重命名失败 code={result.Code}");
                }
                callback?.Invoke(result);
            }, new ScreenInfo { name = aliasName });
        }

        /// <summary>
        /// 设置节目使用的屏幕宽高（0 表示使用设备分辨率）并保存
        /// </summary>
        public void ResetScreenSize(DeviceModel deviceModel, int width, int height)
        {
            deviceModel.ScreenWidth = width;
            deviceModel.ScreenHeight = height;
            // The DeviceManager copy is also updated when it is a different instance from the
            // passed one.
            if (DeviceManager.Instance.QueryDeviceModelsBySn(deviceModel.Sn, out var listed) && !ReferenceEquals(listed, deviceModel))
            {
                listed.ScreenWidth = width;
                listed.ScreenHeight = height;
            }
            DeviceManager.Instance.SaveDeviceModelBySn(deviceModel.Sn);
            if (_treeDeviceDic.TryGetValue(deviceModel.Sn, out var item))
            {
                UiDispatcherProvider.Post(item.NotifyDevicePropertiesChanged);
            }
        }

        /// <summary>
        /// 从设备读取真实分辨率作为屏幕宽高
        /// </summary>
        public void UpdateScreenSize(DeviceModel deviceModel)
        {
            // The size is read from the device, and on success ResetScreenSize stores it; on
            // failure nothing changes except a log entry.
            new DeviceControlRepositories(deviceModel).ScreenControlRepository.GetRealScreenResolution(result =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    ResetScreenSize(deviceModel, result.Data.Width, result.Data.Height);
                }
                else
                {
                    NLogHelper.LogWarn(LogModuleType.DeviceService, $"读取设备 {deviceModel.Sn} 分辨率失败 code={result.Code}");
                }
            });
        }

        #endregion
    }
}
