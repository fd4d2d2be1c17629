/*
 * Runs a batch import of one configuration file into several devices. Choosing a file calls
 * PrepareAsync, which reads the importable items against the first device and selects them all.
 * ImportAsync then sends the selected keys to each device in turn and records a state for each
 * one. File reading and importing both go through the shared QuickConfigService singleton. Cancel,
 * Prepare and Import share one CancellationTokenSource, which is replaced after a cancelled
 * import.
 */
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.QuickConfig;
using Brireria.Bll.Device.QuickConfig.Handlers;
using Brireria.Bll.Device.QuickConfig.Models;
using brireria.Core.Device.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;

namespace Brireria.UI.MonitorControl.ViewModel.QuickConfig;

/// <summary>
/// 批量快速配置：选一个配置文件，把其中选中的配置项依次导入到每台设备，逐台显示结果
/// </summary>
public class BatchQuickConfigViewModel : ViewModelBase, IDisposable
{
    private readonly QuickConfigService _quickConfigService = QuickConfigService.Instance;
    private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private string _filePath;
    private List<ImportableItem> _configItems = new List<ImportableItem>();
    private bool _isImporting;

    public BatchQuickConfigViewModel(IReadOnlyList<DeviceModel> devices)
    {
        Devices = devices.Select(x => new BatchQuickConfigDeviceItem(x)).ToList();
        // The first device is the reference for the handlers, so the list must not be empty; the
        // handlers are registered under fixed keys on the shared service.
        var device = devices[0];
        _quickConfigService.Register("videoSource", new VideoSourceHandler(device));
        _quickConfigService.Register("screenState", new ScreenStateHandler(device));
        _quickConfigService.Register("timeSync", new TimeSyncHandler(device));
        _quickConfigService.Register("playConfig", new PlayConfigHandler(device));
        _quickConfigService.Register("network", new NetworkHandler(device));
        _quickConfigService.Register("cloudServer", new CloudServerHandler(device));
        _quickConfigService.Register("peripheral", new PeripheralHandler(device));
        _quickConfigService.Register("powerManagement", new PowerManagementHandler(device));
        _quickConfigService.Register("screenTopology", new ScreenTopologyHandler(device));

        SelectFileCommand = new DelegateCommand<object>(OnSelectFile);
        ImportCommand = new DelegateCommand<object>(async _ => await ImportAsync());
        CancelCommand = new DelegateCommand<object>(_ => _cancellationTokenSource.Cancel());
        CloseCommand = new DelegateCommand<object>(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// 弹窗请求关闭
    /// </summary>
    public event EventHandler CloseRequested;

    public List<BatchQuickConfigDeviceItem> Devices { get; }

    public string FilePath
    {
        get => _filePath;
        private set => SetProperty(ref _filePath, value);
    }

    /// <summary>
    /// 文件中可导入的配置项（默认全选）
    /// </summary>
    public List<ImportableItem> ConfigItems
    {
        get => _configItems;
        private set => SetProperty(ref _configItems, value);
    }

    public bool IsImporting
    {
        get => _isImporting;
        private set => SetProperty(ref _isImporting, value);
    }

    public ICommand SelectFileCommand { get; }

    public ICommand ImportCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand CloseCommand { get; }

    private async void OnSelectFile(object obj)
    {
        var dialog = new OpenFileDialog
        {
            Filter = $"{ResourceDictionaryManager.GetResource("QuickConfig_ConfigFileFilter")}|*{QuickConfigService.FileExtension}",
            Title = ResourceDictionaryManager.GetResource("QuickConfig_SelectConfigFile")
        };
        // ShowDialog returns a nullable bool, so both false and null leave the current file
        // unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // This method is async void, so an escaping exception would reach the dispatcher instead
        // of a caller; it is caught and logged here.
        try
        {
            await PrepareAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("批量快速配置读取文件失败", ex);
        }
    }

    /// <summary>
    /// 读取配置文件，列出可导入的配置项并全部选中
    /// </summary>
    public async Task PrepareAsync(string filePath)
    {
        // Items are listed against the first device only, and the keys selected from them are
        // later sent to every device.
        var items = await _quickConfigService.PrepareImportItemsAsync(filePath, Devices[0].Device, null, _cancellationTokenSource.Token, isFileBeingRead: true);
        items.ForEach(x => x.IsSelected = true);
        ConfigItems = items;
        FilePath = filePath;
        // Loading a file resets earlier results so every device shows Waiting again.
        foreach (var device in Devices)
        {
            device.State = BatchQuickConfigDeviceItem.ImportState.Waiting;
        }
    }

    /// <summary>
    /// 依次导入到每台设备；某台失败不影响其余设备，取消时未开始的设备保持等待
    /// </summary>
    public async Task ImportAsync()
    {
        // Example: five items with two selected give two keys; with none selected the method
        // returns without touching any device.
        var keys = ConfigItems.Where(x => x.IsSelected).Select(x => x.JsonKey).ToList();
        // Also ignores repeated Import clicks while a run is in progress.
        if (string.IsNullOrEmpty(FilePath) || keys.Count == 0 || IsImporting)
        {
            return;
        }

        IsImporting = true;
        // The token is captured once for the whole run; the field is replaced only after a
        // cancelled run ends.
        var token = _cancellationTokenSource.Token;
        try
        {
            foreach (var device in Devices)
            {
                // Checked before each device, so devices not yet started stay at Waiting.
                token.ThrowIfCancellationRequested();
                device.State = BatchQuickConfigDeviceItem.ImportState.Importing;
                try
                {
                    var results = await _quickConfigService.ImportAllAsync(device.Device, FilePath, keys, null, null, token);
                    // A device counts as Success only if every item and every sub-item succeeded,
                    // and a null SubItemResults counts as success. An empty result list also
                    // yields Success. Example: three items, one of which has a failed sub-item,
                    // give Failed.
                    device.State = results.All(r => r.IsSuccess && (r.SubItemResults == null || r.SubItemResults.All(s => s.IsSuccess)))
                        ? BatchQuickConfigDeviceItem.ImportState.Success
                        : BatchQuickConfigDeviceItem.ImportState.Failed;
                }
                catch (OperationCanceledException)
                {
                    // The interrupted device goes back to Waiting, and the rethrow ends the loop
                    // through the outer catch.
                    device.State = BatchQuickConfigDeviceItem.ImportState.Waiting;
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error fails only this device, and the loop goes on with the next
                    // one.
                    NLogHelper.LogError($"批量快速配置导入失败 sn={device.Device.Sn}", ex);
                    device.State = BatchQuickConfigDeviceItem.ImportState.Failed;
                }
            }
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo("用户取消了批量快速配置");
            // A cancelled source stays cancelled, so a new one is created for later Prepare and
            // Import calls.
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
        }
        finally
        {
            IsImporting = false;
        }
    }

    public void Dispose()
    {
        // Cancels any running import before the source is released.
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
}
