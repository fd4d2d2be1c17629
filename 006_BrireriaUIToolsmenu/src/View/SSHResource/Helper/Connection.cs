using Brireria.UI.Toolsmenu.View.SSHResource.Data;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;

namespace Brireria.UI.Toolsmenu.View.SSHResource.Helper
{
    /// <summary>
    /// 一条 SSH 终端连接（SSH.NET）：Connect 在后台建连并打开 xterm 终端流，
    /// 成功触发 Connected，失败触发 Failed。
    /// </summary>
    public class Connection : IDisposable
    {
        private SshClient _client;

        public event EventHandler Connected;

        public event EventHandler<ConnectionFailedEventArgs> Failed;

        /// <summary>
        /// 终端流；Connected 之后可读写
        /// </summary>
        public ShellStream Stream { get; private set; }

        public void Connect(ConnectionSettings settings, int terminalCols, int terminalRows)
        {
            Task.Run(() =>
            {
                try
                {
                    // A key file, when given, is used instead of the password.
                    _client = string.IsNullOrEmpty(settings.KeyFilePath)
                        ? new SshClient(settings.ServerAddress, settings.ServerPort, settings.Username, settings.Password)
                        : new SshClient(settings.ServerAddress, settings.ServerPort, settings.Username,
                            new PrivateKeyFile(settings.KeyFilePath, settings.KeyFilePassphrase));
                    _client.Connect();
                    Stream = _client.CreateShellStream("xterm", (uint)terminalCols, (uint)terminalRows, 0, 0, 4096);
                    Connected?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    var error = ex switch
                    {
                        SshAuthenticationException => ConnectionError.AuthenticationFailed,
                        SocketException or SshConnectionException or SshOperationTimeoutException => ConnectionError.NetError,
                        _ => ConnectionError.Unknown
                    };
                    Failed?.Invoke(this, new ConnectionFailedEventArgs(error, ex.Message));
                }
            });
        }

        public void Dispose()
        {
            Stream?.Dispose();
            _client?.Dispose();
        }
    }
}
