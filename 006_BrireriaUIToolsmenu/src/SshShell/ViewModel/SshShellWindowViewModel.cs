using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Toolsmenu.SshShell.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Renci.SshNet;

namespace Brireria.UI.Toolsmenu.SshShell.ViewModel
{
    /// <summary>
    /// SSH 窗口：连接当前设备（SSH.NET），逐条执行命令并记下提示路径、命令与输出。
    /// 当前目录由本窗口记住：每条命令在该目录下执行，cd 命令改变它。
    /// </summary>
    public partial class SshShellWindowViewModel : ObservableObject
    {
        private const string UserName = "root";
        private const int SshPort = 22;
        private const int HistoryCapacity = 500;
        private const int HistoryRetainCount = 400;

        /// <summary>
        /// Guards _client: connect, disconnect and command runs all take it, so a command never
        /// uses a client being swapped or disposed.
        /// </summary>
        private readonly SemaphoreSlim _clientLock = new SemaphoreSlim(1, 1);
        private SshClient _client;
        /// <summary>
        /// Every command first changes into this folder; "~" is the login home on the device.
        /// </summary>
        private string _currentPath = "~";

        public SshShellWindowViewModel()
        {
            CommandHistory = new BoundedObservableCollection<CommandHistoryItem>(HistoryCapacity, HistoryRetainCount);
            StatusHistory = new BoundedObservableCollection<string>(HistoryCapacity, HistoryRetainCount);
            // Send is enabled only while connected; IsSshConnected refreshes it on every change.
            SendCommand = new AsyncRelayCommand(SendAsync, () => IsSshConnected);
            ReconnectCommand = new RelayCommand(() => ReconnectRequested?.Invoke(this, EventArgs.Empty));
            // Clears command history only; status history is kept.
            ClearCommand = new RelayCommand(() => CommandHistory.Reset(Array.Empty<CommandHistoryItem>()));
        }

        /// <summary>管理器请求按当前设备重新连接</summary>
        public event EventHandler ReconnectRequested;

        /// <summary>
        /// Cleared on the first successful connect, so focus moves only once per request.
        /// </summary>
        public bool ShouldFocusAfterNextSuccessfulConnect { get; set; }

        /// <summary>连接成功后需要把焦点给输入框时触发</summary>
        public event EventHandler FocusInputRequested;

        public BoundedObservableCollection<CommandHistoryItem> CommandHistory { get; }

        public ObservableCollection<CommandHistoryItem> CommandHistoryItems => CommandHistory.Items;

        public BoundedObservableCollection<string> StatusHistory { get; }

        public IAsyncRelayCommand SendCommand { get; }

        public IRelayCommand ReconnectCommand { get; }

        public IRelayCommand ClearCommand { get; }

        [ObservableProperty]
        private SshShellDeviceContext _deviceContext;

        [ObservableProperty]
        private DeviceStatus _deviceStatus = DeviceStatus.Offline;

        [ObservableProperty]
        private bool _isConnecting;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SendCommand))]
        private bool _isSshConnected;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private string _commandText = string.Empty;

        /// <summary>提示路径，例如 /root/test &gt; </summary>
        public string PromptPath => _currentPath + " > ";

        public void ApplyDeviceContext(SshShellDeviceContext context)
        {
            DeviceContext = context;
            // A new device starts again in the home folder.
            _currentPath = "~";
            OnPropertyChanged(nameof(PromptPath));
        }

        public void ClearDeviceContext()
        {
            DeviceContext = null;
            DeviceStatus = DeviceStatus.Offline;
        }

        public void UpdateDeviceAvailability(DeviceStatus status)
        {
            DeviceStatus = status;
        }

        public void SetStatusMessageSafe(string text)
        {
            // Posts to the UI thread, so it can be called from any thread.
            UiDispatcherProvider.Post(() => StatusMessage = text);
        }

        public void AppendStatusHistoryMessageSafe(string text)
        {
            UiDispatcherProvider.Post(() => StatusHistory.Append($"{DateTime.Now:HH:mm:ss} {text}"));
        }

        /// <summary>
        /// 以 root 和 password 连接当前设备的 22 端口；先断开已有连接
        /// </summary>
        public async Task ConnectAsync(string password, CancellationToken cancellationToken)
        {
            var host = DeviceContext?.IpAddress;
            if (string.IsNullOrEmpty(host))
            {
                return;
            }

            // The old client is dropped before connecting, so a failed connect leaves no client
            // and IsSshConnected false.
            await DisconnectAsync().ConfigureAwait(false);
            var client = new SshClient(host, SshPort, UserName, password);
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await _clientLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _client = client;
            }
            finally
            {
                _clientLock.Release();
            }

            // Runs synchronously on the UI thread; the focus request fires only when the flag was
            // set.
            UiDispatcherProvider.Invoke(() =>
            {
                IsSshConnected = true;
                if (ShouldFocusAfterNextSuccessfulConnect)
                {
                    ShouldFocusAfterNextSuccessfulConnect = false;
                    FocusInputRequested?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public async Task DisconnectAsync()
        {
            await _clientLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_client != null)
                {
                    var client = _client;
                    _client = null;
                    // Disconnect and Dispose block, so they run on the thread pool while the lock
                    // is still held.
                    await Task.Run(() =>
                    {
                        client.Disconnect();
                        client.Dispose();
                    }).ConfigureAwait(false);
                }
            }
            finally
            {
                _clientLock.Release();
            }

            // Set false on every call, even when there was no client.
            UiDispatcherProvider.Invoke(() => IsSshConnected = false);
        }

        public async Task DisconnectAndDisposeAsync()
        {
            await DisconnectAsync().ConfigureAwait(false);
            // The lock is disposed, so no connect or command may follow this call.
            _clientLock.Dispose();
        }

        /// <summary>
        /// 在当前目录下执行输入的命令，结果记入命令历史；cd 成功时更新当前目录
        /// </summary>
        private async Task SendAsync()
        {
            var command = CommandText?.Trim();
            if (string.IsNullOrEmpty(command))
            {
                return;
            }

            CommandText = string.Empty;
            // The prompt is captured before running, so the entry shows the folder the command ran
            // in.
            var item = new CommandHistoryItem { PromptPath = PromptPath, CommandText = command };
            CommandHistory.Append(item);
            try
            {
                var (output, newPath) = await RunAsync(command).ConfigureAwait(false);
                // Output and folder change are applied together on the UI thread, since PromptPath
                // reads _currentPath.
                UiDispatcherProvider.Invoke(() =>
                {
                    item.OutputText = output;
                    if (newPath != null)
                    {
                        _currentPath = newPath;
                        OnPropertyChanged(nameof(PromptPath));
                    }
                });
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn($"SSH command failed: {ex.Message}");
                // The exception message becomes the entry's output.
                UiDispatcherProvider.Invoke(() => item.OutputText = ex.Message);
            }
        }

        private async Task<(string Output, string NewPath)> RunAsync(string command)
        {
            await _clientLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_client == null || !_client.IsConnected)
                {
                    // Not being connected is shown as output text rather than thrown.
                    return ("Not connected.", null);
                }

                // Only a bare cd or one followed by a space counts; "cdx" or "ls; cd /" run as
                // plain commands and do not move the folder.
                var isCd = command == "cd" || command.StartsWith("cd ", StringComparison.Ordinal);
                // The working folder is entered first; a cd is followed by pwd, whose output is the new folder.
                var text = $"cd {_currentPath} && {command}" + (isCd ? " && pwd" : string.Empty);
                // Copied under the lock, so the closure uses this client even if _client is
                // replaced later.
                var client = _client;
                var result = await Task.Run(() =>
                {
                    using var sshCommand = client.CreateCommand(text);
                    // Each command runs in its own session, so shell state such as variables is
                    // not kept; only the folder carries over, through the prefix.
                    sshCommand.Execute();
                    return (sshCommand.Result, sshCommand.Error, sshCommand.ExitStatus);
                }).ConfigureAwait(false);
                if (isCd)
                {
                    // E.g. folder /root and "cd test" output "/root/test\n", trimmed to the new
                    // folder; a failed cd keeps the folder and shows stderr.
                    return result.ExitStatus == 0 ? (string.Empty, result.Result.Trim()) : (result.Error, null);
                }

                // Stdout then stderr, joined rather than interleaved.
                return (result.Result + result.Error, null);
            }
            finally
            {
                _clientLock.Release();
            }
        }
    }
}
