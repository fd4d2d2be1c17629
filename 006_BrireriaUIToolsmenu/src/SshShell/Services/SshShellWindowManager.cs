/*
 * Keeps at most one SSH shell window and binds it to the device selected in the main window's
 * device tree. ShowOrActivate creates the window and view model or reuses them, then passes the
 * device to SwitchToDevice. Tree selection messages, per-device status messages and the view
 * model's ReconnectRequested event feed the same entry points. Device switches, clears and
 * disconnects run as fire-and-forget tasks serialized by _sessionTransitionLock. A switch to an
 * online device starts TryAutoConnectAsync, which prepares the device's SSH service, waits for it
 * to settle and then connects, under a cancellation source replaced for each attempt. Closing the
 * window cancels that attempt, drops every subscription and resets the fields, so a later call
 * builds a fresh window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Bll.Model.Device;
using Base.MessageCenter;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Toolsmenu.SshShell.Models;
using Brireria.UI.Toolsmenu.SshShell.View;
using Brireria.UI.Toolsmenu.SshShell.ViewModel;

namespace Brireria.UI.Toolsmenu.SshShell.Services
{
    /// <summary>
    /// SSHShell独立窗口的单例管理器。
    /// </summary>
    public sealed class SshShellWindowManager
    {
        private static readonly object SyncRoot = new object();
        private static SshShellWindowManager? _instance;

        private SshShellWindow? _window;
        private SshShellWindowViewModel? _viewModel;
        /// <summary>
        /// Set by the Closing event and cleared at the end of Closed. While it is true, entry
        /// points and pending async steps return early, so nothing new starts on a window that is
        /// being torn down.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Token source for the current auto-connect attempt only. StartAutoConnect replaces it,
        /// while CancelAutoConnect and the close handlers cancel it and set it to null.
        /// </summary>
        private CancellationTokenSource? _autoConnectCts;
        /// <summary>
        /// Key of the single device status subscription, built as "DeviceStatusChanged" plus the
        /// device's Sn. It is null when no subscription is registered.
        /// </summary>
        private string? _currentDeviceStatusSubscriptionKey;

        /// <summary>当前绑定设备；无设备时为 null（UI 显示 offline 样式）。</summary>
        private DeviceModel? _currentDevice;

        /// <summary>是否已订阅树选择消息。</summary>
        private bool _selectionSubscribed;

        /// <summary>远程服务脚本运行后等待进程完全退出的稳定时间（毫秒）。</summary>
        private const int PostPrepareSettleMs = 600;

        public static SshShellWindowManager Instance
        {
            get
            {
                // Avoid taking a process-wide lock on every access after initialization.
                var instance = _instance;
                // Double-checked creation: the fast path reads the field without locking, and the
                // lock with ??= makes sure only one instance is built when first accesses race.
                if (instance != null)
                {
                    return instance;
                }

                lock (SyncRoot)
                {
                    _instance ??= new SshShellWindowManager();
                }

                return _instance;
            }
        }

        private SshShellWindowManager()
        {
        }

        /// <summary>
        /// 显示或激活 SSHShell 窗口。
        /// 行为说明：
        /// - 若窗口已显示，不会隐式新开（保持单例），直接激活现有窗口；
        /// - device 可为 null，此时窗口显示 offline 样式且禁用输入。
        /// </summary>
        /// <param name="device">目标设备，可为 null。</param>
        /// <param name="owner">Owner 窗口（当前 MainWindow）。</param>
        public void ShowOrActivate(DeviceModel? device, Window? owner = null)
        {
            if (_isClosing)
            {
                return;
            }

            // An open window is reused, not replaced. A null device here keeps the current
            // binding, whereas on first creation a null device clears to the offline state.
            if (_window != null && _viewModel != null)
            {
                if (device != null)
                {
                    SwitchToDevice(device);
                }

                ActivateExistingWindow();
                return;
            }

            CreateAndShow(owner);
            if (device != null)
            {
                SwitchToDevice(device);
            }
            else
            {
                ClearCurrentDevice();
            }
        }

        /// <summary>
        /// 创建并首次显示窗口，随后在后台订阅会话与树选择消息。
        /// </summary>
        private void CreateAndShow(Window? owner)
        {
            _viewModel = new SshShellWindowViewModel();
            _viewModel.ShouldFocusAfterNextSuccessfulConnect = true;
            _viewModel.ReconnectRequested += OnReconnectRequested;
            _window = new SshShellWindow(_viewModel);
            _window.ApplyIndependentWindowSettings(owner);
            _window.Closing += OnWindowClosing;
            _window.Closed += OnWindowClosed;

            SubscribeSelectionChanges();
            _window.Show();
            // Activation runs once directly and is also posted through UiDispatcherProvider, so it
            // runs again after Show has returned.
            UiDispatcherProvider.Post(ActivateExistingWindow, UiDispatchPriority.Input);
        }

        private void ActivateExistingWindow()
        {
            if (_window == null)
            {
                return;
            }

            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }

            _window.Activate();
            // Turning Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            _window.Topmost = true;
            _window.Topmost = false;
            _window.Focus();
        }

        /// <summary>
        /// 窗口关闭前：标记关闭中并取消自动连接。
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // The flag is set first so every pending async step sees the close. The close itself
            // is never cancelled here.
            _isClosing = true;

            try
            {
                _autoConnectCts?.Cancel();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 窗口关闭后：退订消息、清理自动连接、清空单例引用。
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // The view model is captured before the fields are nulled below, so its asynchronous
            // cleanup still holds a reference.
            var viewModel = _viewModel;
            if (_window != null)
            {
                _window.Closing -= OnWindowClosing;
                _window.Closed -= OnWindowClosed;
            }

            try
            {
                _autoConnectCts?.Cancel();
                _autoConnectCts?.Dispose();
            }
            catch
            {
                // ignore
            }
            _autoConnectCts = null;

            UnsubscribeSelectionChanges();
            UnsubscribeCurrentDeviceStatus();
            _currentDevice = null;

            if (viewModel != null)
            {
                viewModel.ReconnectRequested -= OnReconnectRequested;
                // Cleanup is not awaited, so Closed returns at once. CleanupViewModelAsync only
                // logs any failure.
                _ = CleanupViewModelAsync(viewModel);
            }

            _window = null;
            _viewModel = null;
            // The flag is cleared last so a later ShowOrActivate can build a new window and view
            // model.
            _isClosing = false;
        }

        /// <summary>
        /// 异步清理 ViewModel：关闭 SSH 连接、销毁流资源等。
        /// 放在后台线程执行，避免 Close 阶段卡住关闭流程。
        /// </summary>
        private static async Task CleanupViewModelAsync(SshShellWindowViewModel viewModel)
        {
            try
            {
                await viewModel.DisconnectAndDisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"SSH window cleanup failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 订阅主窗口树选择变化（窗口级支持）。
        /// </summary>
        private void SubscribeSelectionChanges()
        {
            if (_selectionSubscribed)
            {
                return;
            }

            // Any earlier registration of the same handler is removed before it is added again,
            // and _selectionSubscribed guards repeated calls.
            MessageCenter.Instance.Unsubscribe("SelectDeviceTreeItem", OnSelectDeviceTreeItemChanged);
            MessageCenter.Instance.Subscribe(
                "SelectDeviceTreeItem",
                OnSelectDeviceTreeItemChanged,
                sync: true,
                dispatcherPriority: System.Windows.Threading.DispatcherPriority.ContextIdle,
                dispatchMode: MessageDispatchMode.Dispatcher);
            _selectionSubscribed = true;
        }

        private void UnsubscribeSelectionChanges()
        {
            if (!_selectionSubscribed)
            {
                return;
            }

            MessageCenter.Instance.Unsubscribe("SelectDeviceTreeItem", OnSelectDeviceTreeItemChanged);
            _selectionSubscribed = false;
        }

        /// <summary>
        /// 树选择变化：提取选中的单个设备并切换绑定；无法识别时回落到 offline 模式。
        /// </summary>
        private void OnSelectDeviceTreeItemChanged(object? sender, MessageEventArgs message)
        {
            // Anything other than exactly one device, such as a multi-selection or a non-device
            // node, gives null and moves the window to the offline state.
            var device = TryExtractSelectedDevice(message.Data);
            if (device == null)
            {
                ClearCurrentDevice();
                return;
            }

            SwitchToDevice(device);
        }

        private void OnReconnectRequested(object? sender, EventArgs e)
        {
            // Reconnect reuses the remembered device. Because the Sn is the same, the switch skips
            // the disconnect and restarts auto-connect, unless an online session is already
            // connected or connecting.
            var device = _currentDevice;
            if (device == null || _isClosing)
            {
                return;
            }

            SwitchToDevice(device);
        }

        /// <summary>
        /// 切换到指定设备。统一入口，处理 status/host/password 变化。
        /// </summary>
        private void SwitchToDevice(DeviceModel device)
        {
            // Devices with no Sn are ignored, because Sn is the identity used for comparisons and
            // for the status message key.
            if (_isClosing || _viewModel == null || string.IsNullOrEmpty(device.Sn))
            {
                return;
            }

            // Not awaited. The work runs behind _sessionTransitionLock, so overlapping switches
            // are applied one at a time.
            _ = SwitchToDeviceCoreAsync(device);
        }

        private async Task SwitchToDeviceCoreAsync(DeviceModel device)
        {
            await _sessionTransitionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                // Only the serial numbers are compared, so a new DeviceModel object with the same
                // Sn counts as the same device. It still replaces _currentDevice, so later reads
                // see its latest IP and status.
                var deviceChanged = !string.Equals(_currentDevice?.Sn, device.Sn, StringComparison.Ordinal);
                _currentDevice = device;
                RegisterCurrentDeviceStatus(device);

                // If the device is the same, both sides report online, and a session is connected
                // or connecting, only the availability display is refreshed. Selecting the same
                // node again therefore keeps the working session.
                if (!deviceChanged &&
                    device.Status == DeviceStatus.Online &&
                    _viewModel.DeviceStatus == DeviceStatus.Online &&
                    (_viewModel.IsSshConnected || _viewModel.IsConnecting))
                {
                    UiDispatcherProvider.Invoke(() =>
                    {
                        _viewModel.UpdateDeviceAvailability(device.Status);
                    });
                    return;
                }

                // The earlier auto-connect attempt is cancelled before the old session is closed.
                CancelAutoConnect();
                if (deviceChanged)
                {
                    try
                    {
                        // A failed disconnect is logged as a warning and the switch goes on to the
                        // new device.
                        await _viewModel.DisconnectAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn($"SSH disconnect while switching device failed: {ex.Message}");
                    }
                }

                // Checked again after the await. The window may have started closing, or a newer
                // switch may have replaced _currentDevice; in either case this stale switch stops.
                if (_isClosing || _viewModel == null || !IsCurrentDevice(device))
                {
                    return;
                }

                UiDispatcherProvider.Invoke(() =>
                {
                    // The context is rebuilt only for a new device or when there is none, for
                    // example after ClearCurrentDevice. For the same device the existing context
                    // is kept.
                    if (deviceChanged || _viewModel.DeviceContext == null)
                    {
                        _viewModel.ApplyDeviceContext(BuildContext(device));
                    }

                    if (device.Status == DeviceStatus.Online)
                    {
                        // IsConnecting is raised here, before StartAutoConnect runs, so the UI
                        // shows the connecting state straight away.
                        _viewModel.IsConnecting = true;
                    }

                    _viewModel.UpdateDeviceAvailability(device.Status);
                });

                if (device.Status == DeviceStatus.Online)
                {
                    StartAutoConnect(device);
                }
            }
            finally
            {
                _sessionTransitionLock.Release();
            }
        }

        private void ClearCurrentDevice()
        {
            if (_isClosing || _viewModel == null)
            {
                return;
            }

            // Fire-and-forget, serialized with switches through _sessionTransitionLock.
            _ = ClearCurrentDeviceCoreAsync();
        }

        private async Task ClearCurrentDeviceCoreAsync()
        {
            await _sessionTransitionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                CancelAutoConnect();
                UnsubscribeCurrentDeviceStatus();
                // The current device is cleared before the disconnect await. A running
                // TryAutoConnectAsync then finds IsCurrentDevice false and closes any session it
                // opens instead of keeping it.
                _currentDevice = null;
                if (_viewModel == null)
                {
                    return;
                }

                try
                {
                    await _viewModel.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogWarn($"SSH disconnect while clearing device failed: {ex.Message}");
                }

                // Checked again because the window may have begun closing during the disconnect.
                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                UiDispatcherProvider.Invoke(() =>
                {
                    _viewModel.ClearDeviceContext();
                });
            }
            finally
            {
                _sessionTransitionLock.Release();
            }
        }

        private void RegisterCurrentDeviceStatus(DeviceModel device)
        {
            // Only one status subscription exists at a time: the previous key is dropped before
            // the key for the new Sn is registered, even when the Sn is the same.
            UnsubscribeCurrentDeviceStatus();
            _currentDeviceStatusSubscriptionKey = "DeviceStatusChanged" + device.Sn;
            MessageCenter.Instance.Subscribe(
                _currentDeviceStatusSubscriptionKey,
                OnCurrentDeviceStatusChanged,
                sync: false,
                dispatcherPriority: System.Windows.Threading.DispatcherPriority.DataBind,
                dispatchMode: MessageDispatchMode.Dispatcher);
        }

        private void UnsubscribeCurrentDeviceStatus()
        {
            if (string.IsNullOrEmpty(_currentDeviceStatusSubscriptionKey))
            {
                return;
            }

            MessageCenter.Instance.Unsubscribe(_currentDeviceStatusSubscriptionKey, OnCurrentDeviceStatusChanged);
            _currentDeviceStatusSubscriptionKey = null;
        }

        /// <summary>
        /// 当前设备状态变化处理：
        /// - Online 时（之前不在线）启动自动连接；
        /// - 其他状态时取消自动连接并断开当前会话。
        /// </summary>
        private void OnCurrentDeviceStatusChanged(object? sender, MessageEventArgs message)
        {
            var arg = message.Data;
            // Messages without a DeviceModel payload, or for any device other than the current
            // one, are ignored. A matching message replaces _currentDevice with the new object.
            if (arg is not DeviceModel device || string.IsNullOrEmpty(device.Sn))
            {
                return;
            }

            if (!string.Equals(_currentDevice?.Sn, device.Sn, StringComparison.Ordinal))
            {
                return;
            }

            _currentDevice = device;

            if (_viewModel != null)
            {
                UiDispatcherProvider.Post(() =>
                {
                    _viewModel.UpdateDeviceAvailability(device.Status);
                });
            }

            if (device.Status == DeviceStatus.Online)
            {
                // An Online to Online update does not restart connecting. When OldData is missing
                // or is not a DeviceModel, an Online message counts as a new transition and starts
                // auto-connect.
                if (message.OldData is DeviceModel old && old.Status == DeviceStatus.Online)
                {
                    return;
                }

                StartAutoConnect(device);
                return;
            }

            // Any status other than online cancels the attempt and closes the session through
            // DisconnectCurrentSessionAsync, behind the same lock used for switches.
            CancelAutoConnect();
            _ = DisconnectCurrentSessionAsync();
        }

        private async Task DisconnectCurrentSessionAsync()
        {
            await _sessionTransitionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_viewModel == null || _isClosing)
                {
                    return;
                }

                // A failure is only logged as a warning, and the lock is released in finally.
                await _viewModel.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn($"SSH disconnect failed: {ex.Message}");
            }
            finally
            {
                _sessionTransitionLock.Release();
            }
        }

        /// <summary>
        /// 从选择事件载荷中提取单个设备。
        /// 非单设备或无法识别的选择一律返回 null，用于回落到 offline 模式。
        /// </summary>
        private static DeviceModel? TryExtractSelectedDevice(object? selection)
        {
            // Accepted forms are a DeviceModel, a TreeDeviceItemModel, a TreeItemModel that is a
            // TreeDeviceItemModel, or a List of either with exactly one element. Null, other types
            // and lists of any other size give null.
            switch (selection)
            {
                case DeviceModel device:
                    return device;
                case TreeDeviceItemModel deviceItem:
                    return deviceItem.DeviceModel;
                case TreeItemModel { } treeItem when treeItem as TreeDeviceItemModel is { } nodeItem:
                    return nodeItem.DeviceModel;
                case List<TreeItemModel> { Count: 1 } treeItems when treeItems[0] as TreeDeviceItemModel is { } nodeItem:
                    return nodeItem.DeviceModel;
                case List<TreeDeviceItemModel> { Count: 1 } deviceItems:
                    return deviceItems[0].DeviceModel;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Ordinal Sn equality. It turns false as soon as a switch or a clear replaces
        /// _currentDevice, and the async steps rely on it to stop stale work.
        /// </summary>
        private bool IsCurrentDevice(DeviceModel device) =>
            string.Equals(_currentDevice?.Sn, device.Sn, StringComparison.Ordinal);

        private void StartAutoConnect(DeviceModel device)
        {
            // Cancelling first leaves at most one live attempt. Each attempt gets its own token
            // source, so cancelling it later cannot affect a newer attempt.
            CancelAutoConnect();
            if (_viewModel != null && !_isClosing && IsCurrentDevice(device))
            {
                // The posted update checks the state again because it runs later, when the window
                // may have closed or the device may have changed.
                UiDispatcherProvider.Post(() =>
                {
                    if (_viewModel != null && !_isClosing && IsCurrentDevice(device))
                    {
                        _viewModel.IsConnecting = true;
                    }
                });
            }
            
            _autoConnectCts = new CancellationTokenSource();
            _ = TryAutoConnectAsync(device, _autoConnectCts.Token);
        }

        private void CancelAutoConnect()
        {
            try
            {
                _autoConnectCts?.Cancel();
                // Errors from Cancel or Dispose are swallowed so switching and closing carry on.
                // The field is set to null either way.
                _autoConnectCts?.Dispose();
            }
            catch
            {
                // ignore
            }

            _autoConnectCts = null;
        }

        private static SshShellDeviceContext BuildContext(DeviceModel device)
        {
            // A null name, Sn or IP becomes an empty string. IsOnlineLogged records the status
            // only as it was when the context was built.
            return new SshShellDeviceContext
            {
                DeviceName = device.AliasName ?? string.Empty,
                DeviceSn = device.Sn ?? string.Empty,
                IpAddress = device.IpAddress ?? string.Empty,
                IsSshSupported = SshShellDevicePreparer.IsDeviceSshSupported(device),
                IsOnlineLogged = device.Status == DeviceStatus.Online
            };
        }

        private readonly SshShellDevicePreparer _devicePreparer = new();
        /// <summary>串行化设备切换与会话释放，避免 SSH 关闭/建连竞态。</summary>
        private readonly SemaphoreSlim _sessionTransitionLock = new(1, 1);

        /// <summary>
        /// 自动连接主流程：校验设备是否支持 SSH 且在线，准备 SSH 服务，
        /// 等待稳定后建立连接。
        /// </summary>
        private async Task TryAutoConnectAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            try
            {
                // Each await below is followed by checks of _isClosing, _viewModel and
                // IsCurrentDevice, because the window can close or the selection can change while
                // it waits.
                if (_viewModel == null || _isClosing)
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCurrentDevice(device))
                {
                    return;
                }

                UiDispatcherProvider.Post(() =>
                {
                    if (_viewModel != null && IsCurrentDevice(device))
                    {
                        _viewModel.IsConnecting = true;
                    }
                });

                // Rejections are checked in this order: no SSH support, virtual device, not
                // online. Each one writes a status message and ends the attempt without
                // connecting.
                if (!SshShellDevicePreparer.IsDeviceSshSupported(device))
                {
                    SafeSetStatus($"Device '{device.AliasName}' does not support SSH.");
                    return;
                }

                if (device.DeviceType == DeviceType.VirtualDevice)
                {
                    SafeSetStatus("Demo mode - virtual device, SSH not available.");
                    return;
                }

                if (device.Status != DeviceStatus.Online)
                {
                    SafeSetStatus($"Device not ready (status: {device.Status}). Login first.");
                    return;
                }

                SafeSetStatus("Preparing SSH service...");
                // Preparation gets 5000 ms and this attempt's token. Any result other than the
                // four handled below falls through to the connect.
                var result = await _devicePreparer.PrepareAsync(device, timeoutMs: 5000, cancellationToken).ConfigureAwait(false);

                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                switch (result)
                {
                    case SshShellDevicePreparer.PrepareResult.NeedLogin:
                        SafeSetStatus("Device logged out during preparation.");
                        return;
                    case SshShellDevicePreparer.PrepareResult.NotSupported:
                        SafeSetStatus("Device does not support SSH.");
                        return;
                    case SshShellDevicePreparer.PrepareResult.PrepareFailed:
                        SafeSetStatus("Failed to enable SSH service.");
                        return;
                    case SshShellDevicePreparer.PrepareResult.DemoMode:
                        SafeSetStatus("Demo mode - SSH skipped.");
                        return;
                }

                // 脚本 exit 后资源回收需要短暂时间，这里统一*额外*等待 600ms 再连接。
                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The PostPrepareSettleMs wait is cancellable, so a switch or a close during it
                // ends the attempt through OperationCanceledException.
                await Task.Delay(PostPrepareSettleMs, cancellationToken).ConfigureAwait(false);

                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                if (!IsCurrentDevice(device))
                {
                    return;
                }

                // The password is resolved only at this point, from the device object this attempt
                // was started with.
                var password = SshShellPasswordResolver.Resolve(device);

                SafeSetStatus($"Connecting to {device.IpAddress}...");
                await _viewModel.ConnectAsync(password, cancellationToken).ConfigureAwait(false);

                if (_isClosing || _viewModel == null)
                {
                    return;
                }

                // If the selection moved on during ConnectAsync, the session just opened belongs
                // to the old device and is closed at once.
                if (!IsCurrentDevice(device))
                {
                    await _viewModel.DisconnectAsync().ConfigureAwait(false);
                    return;
                }

                SafeSetStatus($"Connected to {device.AliasName} ({device.IpAddress})");
                NLogHelper.LogInfo($"SSH connected to {device.AliasName} ({device.IpAddress})");
            }
            catch (OperationCanceledException)
            {
                // 设备切换或窗口关闭时取消属于预期行为，不向用户展示连接失败。
            }
            catch (Exception ex)
            {
                // Other failures are logged with the exception and shown to the user with its
                // message.
                NLogHelper.LogError($"SSH connect failed: {ex.Message}", ex);
                SafeSetStatus($"Connection failed: {ex.Message}");
            }
            finally
            {
                // 仅当仍是当前设备时复位连接中状态（设备切换时 IsCurrentDevice 会为 false）。
                UiDispatcherProvider.Post(() =>
                {
                    if (_viewModel != null)
                    {
                        if (IsCurrentDevice(device))
                        {
                            _viewModel.IsConnecting = false;
                        }
                    }
                });
            }
        }

        private void SafeSetStatus(string text)
        {
            // The view model is read once into a local, so a close that nulls the field between
            // the check and the calls cannot cause a null dereference.
            var viewModel = _viewModel;
            if (viewModel == null || _isClosing)
            {
                return;
            }

            // Each message goes both to the status line and to the status history.
            viewModel.SetStatusMessageSafe(text);
            viewModel.AppendStatusHistoryMessageSafe(text);
        }
    }
}
