/*
 * Runs the real-time log flow. A caller gets a TcpServer for a device's port, registers the
 * device's IP, then sends StartLogSocket so the device connects back. Each line the server reads
 * is mapped from the sender's IP to its sn and handed as a RealTimeLogEntry to the callback.
 * UnregisterDevice drops the device's mappings and stops its server once no other device uses it.
 * The dictionaries are shared across threads under one lock.
 */
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace Brireria.Bll.Device.RealTimeLog
{
    /// <summary>
    /// 实时日志：本机为设备开 TCP 服务（同一端口的设备共用一个服务），
    /// 通过 StartLogSocket / StopLogSocket 命令让设备连上来或断开，
    /// 收到的每一行按来源设备交给 SetLogReceivedCallback 设置的回调。
    /// </summary>
    public class RealTimeLogService
    {
        private const string StartLogSocketPath = "/terminal/core/v1/log/socket/start";
        private const string StopLogSocketPath = "/terminal/core/v1/log/socket/stop";

        public static RealTimeLogService Instance { get; } = new RealTimeLogService();

        private readonly object _lock = new object();
        private readonly Dictionary<int, TcpServer> _serversByPort = new Dictionary<int, TcpServer>();
        /// <summary>
        /// Several sn keys can point at one server; UnregisterDevice checks for that sharing before
        /// stopping a server.
        /// </summary>
        private readonly Dictionary<string, TcpServer> _serversBySn = new Dictionary<string, TcpServer>();
        /// <summary>设备 IP → SN，用于把连接上来的日志归到设备</summary>
        private readonly Dictionary<string, string> _snByIp = new Dictionary<string, string>();
        private Action<string, RealTimeLogEntry> _logReceived;
        private DeviceModel _deviceModel;

        private RealTimeLogService()
        {
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
        }

        public void SetLogReceivedCallback(Action<string, RealTimeLogEntry> callback)
        {
            _logReceived = callback;
        }

        /// <summary>
        /// 端口是否由本软件的实时日志服务占用
        /// </summary>
        public bool IsPortUsedByThisSoftware(int port)
        {
            lock (_lock)
            {
                return _serversByPort.ContainsKey(port);
            }
        }

        /// <summary>
        /// 为设备取得监听 localIp:port 的服务；该端口已有本软件的服务时复用，否则新建并启动。
        /// 启动失败返回 null。
        /// </summary>
        public TcpServer CreateTcpServerForDevice(string sn, string localIp, int port,
            Action onServerStart, Action onServerError, Action onClientConnected, Action onClientDisconnected)
        {
            lock (_lock)
            {
                // An existing server for this port is reused as is; the localIp and callbacks
                // passed now are then ignored, since handlers are attached only when a server is
                // created.
                if (!_serversByPort.TryGetValue(port, out var server))
                {
                    server = new TcpServer(localIp, port, OnLineReceived);
                    server.ServerStarted += onServerStart;
                    server.ServerError += onServerError;
                    server.ClientConnected += onClientConnected;
                    server.ClientDisconnected += onClientDisconnected;
                    // A failed server is not stored, so a later call for the same port tries
                    // again; onServerError has already fired by then.
                    if (!server.Start())
                    {
                        return null;
                    }

                    _serversByPort[port] = server;
                }

                _serversBySn[sn] = server;
                return server;
            }
        }

        public void RegisterDevice(string sn, string ipAddress)
        {
            // An empty sn or IP is ignored; a second device reporting the same IP replaces the
            // first mapping.
            if (string.IsNullOrEmpty(sn) || string.IsNullOrEmpty(ipAddress))
            {
                return;
            }

            lock (_lock)
            {
                _snByIp[ipAddress] = sn;
            }
        }

        /// <summary>
        /// 取消设备的注册；其服务不再有设备使用时停止
        /// </summary>
        public void UnregisterDevice(string sn)
        {
            lock (_lock)
            {
                // The IPs are copied to a list first because removing entries while enumerating
                // the dictionary would throw.
                foreach (var ip in _snByIp.Where(kv => kv.Value == sn).Select(kv => kv.Key).ToList())
                {
                    _snByIp.Remove(ip);
                }

                // Nothing stops when sn had no server or another sn still uses it; e.g. two
                // devices on port 5000 keep the server until both unregister.
                if (!_serversBySn.Remove(sn, out var server) || _serversBySn.ContainsValue(server))
                {
                    return;
                }

                _serversByPort.Remove(server.Port);
                server.Stop();
                NLogHelper.LogInfo($"实时日志TCP服务已停止，端口 {server.Port}");
            }
        }

        /// <summary>
        /// 让当前设备连到 ip:port 发送日志
        /// </summary>
        public void SendStartLogSocketCommand(string ip, int port, Action<ResultData<object>> onResult)
        {
            // The body tells the device which local address and port to connect back to.
            Send(StartLogSocketPath, new { ip, port }, onResult);
        }

        /// <summary>
        /// 让当前设备停止发送日志并断开
        /// </summary>
        public void SendStopLogSocketCommand(Action<ResultData<object>> onResult)
        {
            Send(StopLogSocketPath, new { }, onResult);
        }

        private void Send(string path, object content, Action<ResultData<object>> onResult)
        {
            if (_deviceModel == null)
            {
                return;
            }

            GatewayProtocol.Instance.PutAsync(new GatewayProtocolCallBack<object>(onResult), _deviceModel, path, content: content);
        }

        private void OnLineReceived(string remoteIp, string line)
        {
            // Only the lookup is locked; the callback runs outside the lock on the reading task,
            // so a slow handler does not block registration.
            string source;
            lock (_lock)
            {
                // A connection from an unregistered address is reported by its IP.
                source = _snByIp.TryGetValue(remoteIp, out var sn) ? sn : remoteIp;
            }

            // Every line is typed 设备日志 and stamped with the local receive time.
            _logReceived?.Invoke(source, new RealTimeLogEntry
            {
                Timestamp = DateTime.Now,
                Type = LogType.设备日志,
                Message = line
            });
        }
    }
}
