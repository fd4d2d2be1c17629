/*
 * Listens on one local address and port and reads newline-separated UTF-8 text from each client.
 * Start binds the listener and launches an accept loop. Each accepted client gets its own read
 * task, which passes the remote IP and each line to the constructor's callback. Stop cancels a
 * shared token and stops the listener, ending all loops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brireria.Base.Log;

namespace Brireria.Bll.Device.RealTimeLog
{
    /// <summary>
    /// 实时日志的本机 TCP 服务：设备收到 StartLogSocket 命令后连到这里，按行发送日志。
    /// 每个连接上的每一行交给 lineReceived(对端 IP, 行文本)。
    /// </summary>
    public class TcpServer
    {
        private readonly TcpListener _listener;
        private readonly Action<string, string> _lineReceived;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public TcpServer(string localIp, int port, Action<string, string> lineReceived)
        {
            // An address that does not parse listens on every interface.
            var address = IPAddress.TryParse(localIp, out var ip) ? ip : IPAddress.Any;
            _listener = new TcpListener(address, port);
            _lineReceived = lineReceived;
            Port = port;
        }

        public int Port { get; }

        public event Action ServerStarted;
        public event Action ServerError;
        public event Action ClientConnected;
        public event Action ClientDisconnected;

        /// <summary>
        /// 开始监听；端口无法绑定时返回 false 并触发 ServerError
        /// </summary>
        public bool Start()
        {
            try
            {
                // Starting binds the port, so an occupied port surfaces here as a SocketException.
                _listener.Start();
            }
            catch (SocketException ex)
            {
                NLogHelper.LogError($"实时日志TCP服务启动失败，端口 {Port}", ex);
                ServerError?.Invoke();
                return false;
            }

            ServerStarted?.Invoke();
            // The accept loop runs unawaited; Start returns once the port is bound.
            _ = AcceptLoopAsync(_cts.Token);
            return true;
        }

        public void Stop()
        {
            // Cancelling first makes the loops treat the exceptions from the stopped listener as a
            // normal stop instead of raising ServerError.
            _cts.Cancel();
            _listener.Stop();
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Any other accept failure raises ServerError and ends the loop, so no further
                    // clients are accepted while the listener stays started.
                    NLogHelper.LogError("实时日志TCP服务接收连接失败", ex);
                    ServerError?.Invoke();
                    return;
                }

                // Each client is read on its own unawaited task, so a slow device does not hold up
                // accepting others.
                _ = ReadClientAsync(client, token);
            }
        }

        private async Task ReadClientAsync(TcpClient client, CancellationToken token)
        {
            var remoteIp = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? string.Empty;
            ClientConnected?.Invoke();
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                {
                    string line;
                    // ReadLineAsync returns null when the device closes its side, which ends the
                    // loop normally.
                    while ((line = await reader.ReadLineAsync(token)) != null)
                    {
                        _lineReceived?.Invoke(remoteIp, line);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                // 连接断开或服务停止
            }
            finally
            {
                // Fires for each connection that raised ClientConnected, whether it ended
                // normally, by error or by Stop.
                ClientDisconnected?.Invoke();
            }
        }
    }
}
