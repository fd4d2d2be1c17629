/*
 * Drives a file browser over the FTP service of the device selected in the tree. It lists a remote
 * folder, moves through a breadcrumb list, uploads a local file into the current folder, downloads
 * checked entries to a local folder and deletes checked entries. Listing, upload, download and
 * delete each claim the IDeviceFileService busy slot through TryBeginFtpOperation and release it
 * through EndFtpOperation. After each await, IsCurrentFtpOperation checks that the service is
 * still bound to the same device and endpoint, so a late reply from a previous device is dropped.
 * Requests that were refused while the slot was busy are replayed once it is free. Background
 * tasks go through ObserveFileOperationAsync, which logs any failure and sets IsLoadFail.
 */
#region

using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Toolsmenu.Models.DebugToolsSubItem;
using Config;
using Config.Models;
using System.Windows.Forms;

#endregion

namespace Brireria.UI.Toolsmenu.ViewModel.DebugToolsSubItem;

public class FileManagementViewModel : UiDeviceSelectedViewModel
{
    /// <summary>
    /// The device currently selected in the tree, or null when the selected item is not a device.
    /// Its Sn, IpAddress and FtpPort are what the service compares against when deciding whether to
    /// rebind and whether a result is still current.
    /// </summary>
    private DeviceModel? _deviceModel;
    private readonly IDeviceFileService _fileService;
    private const string ROOT_PATH = "/";
    /// <summary>
    /// SUCCESS and CANCEL are compared with the code reported to the upload and download progress
    /// callbacks.
    /// </summary>
    private const int SUCCESS = 0;
    private const int CANCEL = -1000;

    public FileManagementViewModel(IDeviceFileService fileService) : base(false)
    {
        _fileService = fileService;
        // Detaching before attaching means the handler is attached at most once for this instance.
        CommonAppConfig.AppLanguageChanged -= LanguageChanged;
        CommonAppConfig.AppLanguageChanged += LanguageChanged;
    }

    /// <summary>
    /// Owner for the confirmation dialogs, progress windows and result boxes opened here.
    /// </summary>
    public Window ParentWindow { get; set; }

    /// <summary>
    /// Only the first breadcrumb has a localized name. Deeper entries carry remote folder names, so
    /// they are left unchanged.
    /// </summary>
    private void LanguageChanged(object sender, LanguageType e)
    {
        if (NavigationPathList.Count > 0)
        {
            NavigationPathList[0].Name = ResourceDictionaryManager.GetResource("FileManager_RootPath");
        }
    }

    protected override void OnTreeItemSelectChanged(TreeItemModel model)
    {
        // The serials are compared before _deviceModel is replaced. Switching from device A to
        // device B gives true, so both lists are cleared and a listing is forced. Selecting A
        // again gives false, so A is listed again only if its endpoint no longer matches the
        // binding.
        var changed = _deviceModel?.Sn != (model as TreeDeviceItemModel)?.DeviceModel.Sn;
        _deviceModel = (model as TreeDeviceItemModel)?.DeviceModel;
        // The service is told about every selection, including null, before any listing is
        // attempted.
        _fileService.SelectDevice(_deviceModel?.Sn);
        if (changed)
        {
            FileList.Clear();
            NavigationPathList.Clear();
            IsDownloadEnable = false;
        }

        LoadFilesInfo(changed || NeedsFtpRebound());
    }

    protected override void OnTreeDeviceItemStatusChanged(DeviceModel device)
    {
        // Status updates for other devices are ignored. The stored model is replaced so that later
        // checks use the new status, address and port.
        if (device == null || device.Sn != _deviceModel?.Sn)
        {
            return;
        }

        _deviceModel = device;
        if (NeedsFtpRebound())
        {
            LoadFilesInfo(true);
        }
    }

    private bool NeedsFtpRebound()
    {
        // A missing port is passed as 0.
        return _fileService.NeedsRebind(_deviceModel?.Sn, _deviceModel?.IpAddress, _deviceModel?.FtpPort ?? 0);
    }

    private bool IsCurrentFtpOperation()
    {
        return _fileService.IsCurrent(_deviceModel?.Sn, _deviceModel?.IpAddress, _deviceModel?.FtpPort ?? 0);
    }

    private bool TryBeginFtpOperation()
    {
        // When the slot is busy or the device is offline, this returns false without marking a
        // load failure. Only a refusal from TryBegin sets IsLoadFail. A caller that gets true must
        // call EndFtpOperation exactly once.
        if (_fileService.IsBusy || _deviceModel?.Status != DeviceStatus.Online)
        {
            return false;
        }

        // The FTP password is looked up only when the service has to rebind; otherwise null is
        // passed.
        var password = NeedsFtpRebound() ? DeviceModelExtension.GetFtpPassword(_deviceModel) : null;
        if (_fileService.TryBegin(_deviceModel!.Sn, _deviceModel.IpAddress, _deviceModel.FtpPort, password))
        {
            return true;
        }

        IsLoadFail = true;
        return false;
    }

    private void EndFtpOperation()
    {
        // The finally makes sure the slot is released even if a handler of the IsLoading change
        // throws.
        try
        {
            IsLoading = false;
        }
        finally
        {
            _fileService.End();
        }
    }

    private async Task ObserveFileOperationAsync(Func<Task> operation)
    {
        try
        {
            // Keeps background tasks observed, so their exceptions are logged and shown through
            // IsLoadFail instead of being lost.
            await operation();
        }
        catch (Exception ex)
        {
            IsLoadFail = true;
            NLogHelper.LogError("FileManagement request failed", ex);
        }
    }

    private void LoadFilesInfo(bool isUpdate = false)
    {
        // The task is discarded, so the caller does not wait for the listing.
        _ = ObserveFileOperationAsync(() => LoadFilesInfoAsync(isUpdate));
    }

    private Task LoadFilesInfoAsync(bool isUpdate)
    {
        // With isUpdate false nothing is listed, which is how a reselection of the same, still
        // bound device keeps its current view.
        if (!isUpdate)
        {
            return Task.CompletedTask;
        }

        // The path goes back to the root when the service is bound to another serial or there are
        // no breadcrumbs. Otherwise the folder of the last breadcrumb is listed again.
        var isResetPath = _fileService.BoundSn != _deviceModel?.Sn || NavigationPathList.Count == 0;
        var path = isResetPath ? ROOT_PATH : NavigationPathList[^1].FilePath;
        return ListDirectory(path, isResetPath);
    }

    /// <summary>
    /// True only for an online device whose selection changed since the service's last binding, or
    /// whose endpoint no longer matches it.
    /// </summary>
    private bool HasPendingDeviceReload =>
        _deviceModel?.Status == DeviceStatus.Online &&
        (_fileService.HasSelectionChanged || NeedsFtpRebound());

    /// <summary>
    /// Called after the busy slot is released. A selection or status change that arrived while the
    /// slot was busy was refused by the IsBusy checks, so this lists again for it.
    /// </summary>
    private Task ReloadChangedDeviceAsync()
    {
        return LoadFilesInfoAsync(HasPendingDeviceReload);
    }

    private async Task ListDirectory(string path, bool resetPath = false, string? appendName = null)
    {
        // ListDirectoryOnceAsync returns true only when it actually claimed the slot. After such a
        // pass, any device change that arrived meanwhile triggers one more pass. The loop stops
        // when nothing is pending or when a pass could not start.
        while (await ListDirectoryOnceAsync(path, resetPath, appendName))
        {
            if (!HasPendingDeviceReload)
            {
                return;
            }

            // Same reset rule as LoadFilesInfoAsync. The folder name is dropped because it
            // belonged to the view of the previous device.
            resetPath = _fileService.BoundSn != _deviceModel?.Sn || NavigationPathList.Count == 0;
            path = resetPath ? ROOT_PATH : NavigationPathList[^1].FilePath;
            appendName = null;
        }
    }

    /// <summary>
    /// The result tells whether the slot was claimed, not whether the listing succeeded.
    /// </summary>
    private async Task<bool> ListDirectoryOnceAsync(string path, bool resetPath, string? appendName)
    {
        if (_deviceModel?.Status != DeviceStatus.Online)
        {
            return false;
        }

        IsLoading = true;
        // A busy service makes this return without claiming the slot.
        if (_fileService.IsBusy)
        {
            return false;
        }

        var beganFtpOperation = false;
        // The code starts at -1, so the end log shows -1 when the call threw before returning a
        // code.
        var code = -1;
        try
        {
            if (!TryBeginFtpOperation())
            {
                return false;
            }

            beganFtpOperation = true;
            IsLoadFail = false;
            NLogHelper.LogInfo(LogModuleType.Settings,
                $"[FileManagement] List begin endpoint={_fileService.Endpoint}, path={path}");
            (code, var files) = await _fileService.ListDirectoryAsync(path);
            // Results are applied only while the service is still bound to the same device and
            // endpoint. Otherwise they are dropped, so they cannot overwrite the view of another
            // device.
            if (IsCurrentFtpOperation())
            {
                // A nonzero code marks the load as failed and keeps the previous lists unchanged.
                IsLoadFail = code != SUCCESS;
                if (!IsLoadFail)
                {
                    FileList.Clear();
                    FileList.AddRange(files.Select(ToFileItem));
                    // The breadcrumb list is rebuilt from the root only on a reset or when it is
                    // empty. A plain refresh keeps the existing trail.
                    if (resetPath || NavigationPathList.Count == 0)
                    {
                        NavigationPathList.Clear();
                        NavigationPathList.Add(new FileInfoItem(
                            ResourceDictionaryManager.GetResource("FileManager_RootPath"),
                            ROOT_PATH, "", false));
                    }

                    // A folder name is given only when opening a subfolder. For example, opening
                    // "logs" from "/" appends an entry named "logs" that holds the listed path,
                    // which later refreshes and segment clicks use.
                    if (appendName != null)
                    {
                        NavigationPathList.Add(new FileInfoItem(appendName, path, "", false));
                    }

                    // A fresh listing has no checked items, so download is disabled and the view's
                    // select-all box is cleared.
                    IsDownloadEnable = false;
                    SetIsSelectAllAction?.Invoke(false);
                }
            }
        }
        catch (Exception ex)
        {
            IsLoadFail = true;
            NLogHelper.LogError("FileManagement directory query failed", ex);
        }
        finally
        {
            // The slot is released only if this call claimed it; otherwise only the loading flag
            // is cleared. The inner finally releases the slot even if the log call throws.
            if (beganFtpOperation)
            {
                try
                {
                    NLogHelper.LogInfo(LogModuleType.Settings,
                        $"[FileManagement] List end endpoint={_fileService.Endpoint}, path={path}, code={code}");
                }
                finally
                {
                    EndFtpOperation();
                }
            }
            else
            {
                IsLoading = false;
            }
        }

        return beganFtpOperation;
    }

    private void ShowFileProgress(
        Window window,
        Func<Task<bool>> operation,
        Action<bool, bool> completed)
    {
        // The operation starts first. The dialog is shown only if the task has not already
        // finished, because window.Close would then have run before ShowDialog and nothing would
        // close the dialog.
        var task = RunFileOperation(operation, window.Close, completed);
        if (!task.IsCompleted)
        {
            window.ShowDialog();
        }
    }

    /// <summary>
    /// The caller must already hold the slot, because this always releases it. A thrown operation
    /// counts as a false result.
    /// </summary>
    private async Task RunFileOperation(
        Func<Task<bool>> operation,
        Action closeProgress,
        Action<bool, bool> completed)
    {
        var current = false;
        try
        {
            var result = false;
            try
            {
                result = await operation();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("FileManagement operation failed", ex);
            }
            finally
            {
                // Currency is captured while the slot is still held, before EndFtpOperation
                // releases it.
                current = IsCurrentFtpOperation();
                try
                {
                    closeProgress();
                }
                finally
                {
                    EndFtpOperation();
                }
            }

            // Pending device changes are listed before the completion callback receives the result
            // and the currency flag. Failures in either step are logged by the outer catch.
            await ReloadChangedDeviceAsync();
            completed(result, current);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("FileManagement completion failed", ex);
        }
    }

    /// <summary>
    /// Copies the same five fields between the service entry and the UI item; ToFileEntry below
    /// does the reverse.
    /// </summary>
    private static FileInfoItem ToFileItem(DeviceFileEntry file)
    {
        return new FileInfoItem(file.Name, file.FilePath, file.ModifyTime, file.IsFile, file.SizeValue);
    }

    private static DeviceFileEntry ToFileEntry(FileInfoItem file)
    {
        return new DeviceFileEntry(file.Name, file.FilePath, file.ModifyTime, file.IsFile, file.SizeValue);
    }

    private ObservableCollection<FileInfoItem> _navigationPathList = new();

    /// <summary>
    /// Breadcrumb trail: entry 0 is the root, and the last entry is the current folder. Its
    /// FilePath is used as the base for listing, the upload target and the download prefix length.
    /// </summary>
    public ObservableCollection<FileInfoItem> NavigationPathList
    {
        get => _navigationPathList;
        set => SetProperty(ref _navigationPathList, value);
    }

    /// <summary>
    /// Each get builds a new command. Clicking an earlier segment removes every later one and lists
    /// that folder. For example, with root, "logs" and "app", clicking "logs" removes "app" and
    /// lists the path of "logs". Clicking the last segment, or an item not in the trail, does
    /// nothing.
    /// </summary>
    public ICommand SelectPathSegmentCommand => new DelegateCommand<FileInfoItem>(res =>
    {
        if (_fileService.IsBusy)
        {
            return;
        }

        var index = NavigationPathList.IndexOf(res);
        if (index >= 0 && NavigationPathList.Count > index + 1)
        {
            while (NavigationPathList.Count > index + 1)
            {
                NavigationPathList.RemoveAt(NavigationPathList.Count - 1);
            }

            GetCurrentPathFilesInfo();
        }
    }, arg => true);

    public void SelectAll(bool isSelectAll = true)
    {
        // The list is copied before it is iterated. Download stays disabled on an empty list, even
        // when everything is selected.
        FileList.ToList().ForEach(x => x.IsChecked = isSelectAll);
        IsDownloadEnable = FileList.Any(x => x.IsChecked);
    }

    /// <summary>
    /// Returns the select-all tri-state: false when nothing is checked (including an empty list),
    /// true when all are checked, and null otherwise. For example, 2 of 5 checked gives null.
    /// </summary>
    public bool? SelectChanged()
    {
        bool? result;
        var selectCount = FileList.Count(x => x.IsChecked);
        if (selectCount == 0)
        {
            result = false;
        }
        else if (selectCount == FileList.Count)
        {
            result = true;
        }
        else
        {
            result = null;
        }

        IsDownloadEnable = selectCount > 0;
        return result;
    }

    /// <summary>
    /// Set by the view and called with a null check after each successful listing.
    /// </summary>
    public Action<bool> SetIsSelectAllAction { get; set; }

    private ObservableCollection<FileInfoItem> _fileList = new();

    public ObservableCollection<FileInfoItem> FileList
    {
        get => _fileList;
        set => SetProperty(ref _fileList, value);
    }

    public ICommand SelectionChangedCommand => new DelegateCommand<object>(res =>
    {
        // Files, arguments that are not FileInfoItem, and clicks made while busy are ignored.
        // Opening a folder passes its name so the trail is extended after a successful listing.
        if (res is not FileInfoItem fileInfoItem || fileInfoItem.IsFile || _fileService.IsBusy)
        {
            return;
        }

        _ = ObserveFileOperationAsync(() => ListDirectory(fileInfoItem.FilePath, false, fileInfoItem.Name));
    }, arg => true);

    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    private bool _isLoadFail;

    public bool IsLoadFail
    {
        get => _isLoadFail;
        set => SetProperty(ref _isLoadFail, value);
    }

    public ICommand UpdateCommand => new DelegateCommand<object>(res =>
    {
        Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Files (*.*)|*.*"
        };
        if (openFileDialog.ShowDialog() == true)
        {
            ExcuteUpdate(openFileDialog.FileName);
        }
    }, arg => true);

    private void ExcuteUpdate(string selectedPath)
    {
        // The serial is captured before any dialog opens. Later it is compared again so the upload
        // is not sent to a device selected in the meantime.
        var device = _deviceModel?.Sn;
        if (_fileService.IsBusy)
        {
            return;
        }

        var fileName = Path.GetFileName(selectedPath);
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        if (FileList.Any(fileInfoItem => fileInfoItem.Name == fileName))
        {
            DialogWindow dialogWindow = new DialogWindow(true);
            dialogWindow.SetOwner(ParentWindow);
            // Starts as true. If the dialog's DataContext is not a DialogBoxViewModel, or neither
            // callback runs, the upload goes ahead.
            var confirm = true;

            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Warning,
                    ResourceDictionaryManager.GetResource("Update_DuplicateNameTip"));
                dialogBoxViewModel.ConfirmCallback = () => { confirm = true; };
                dialogBoxViewModel.CancelCallback = () => { confirm = false; };
                dialogWindow.ShowDialog();
            }

            if (!confirm)
            {
                return;
            }
        }

        // Without a current folder there is no target path, so nothing is uploaded.
        if (NavigationPathList.Count == 0)
        {
            return;
        }

        var folder = NavigationPathList[^1];
        // The target is the current folder combined with the file name; for example, "/" and
        // "a.txt" give "/a.txt".
        var remotePath = Path.Combine(folder.FilePath, fileName);
        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("PlayControl_BasePresetPicup"),
            StaticText = ResourceDictionaryManager.GetResource("Update_Wait"),
            IsCancelButtonVisible = true
        };
        progressWindow.SetOwner(ParentWindow);
        var isCancel = false;
        // Both the cancel button and closing the window set isCancel and ask the service to stop
        // the upload.
        progressWindow.CancelCommand = new RelayCommand(_ =>
        {
            isCancel = true;
            _fileService.CancelUpload();
        });
        progressWindow.CloseAction = () =>
        {
            isCancel = true;
            _fileService.CancelUpload();
        };
        // When the device changed or the slot cannot be claimed, this returns before any progress
        // window is shown.
        if (device != _deviceModel?.Sn || !TryBeginFtpOperation())
        {
            return;
        }

        ShowFileProgress(progressWindow, () =>
            _fileService.UploadAsync(selectedPath, remotePath, (code, progress, msg) =>
            {
                // Each callback is passed to the window's dispatcher before it touches the UI.
                progressWindow.Dispatcher.Invoke(() =>
                {
                    if (code != SUCCESS)
                    {
                        // A cancel code shows the cancel message. A message from the service is
                        // shown as is, and the progress value is still updated.
                        if (code == CANCEL)
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Update_Cancel"),
                                ResultType.Error, owner: ParentWindow);
                            return;
                        }

                        if (!string.IsNullOrEmpty(msg))
                        {
                            ResultBox.Instance.ShowResult(msg, ResultType.Warning, owner: ParentWindow);
                        }
                        else
                        {
                            // Without a service message, the default network-error text is shown.
                            // Codes 18, 55 and 20 select the remote-write text and code 1 the
                            // local-read text, and the progress value is not updated.
                            msg = ResourceDictionaryManager.GetResource("Update_NetworkError");
                            if (code == 18 || code == 55 || code == 20 || code == 20)
                            {
                                msg = ResourceDictionaryManager.GetResource("Update_RemoteWriteError");
                            }

                            if (code == 1)
                            {
                                msg = ResourceDictionaryManager.GetResource("Update_LocalReadError");
                            }

                            ResultBox.Instance.ShowResult(msg, ResultType.Warning, owner: ParentWindow);
                            return;
                        }
                    }

                    progressWindow.ProgressValue = progress;
                });
            }), (result, current) =>
        {
            // Cancellation is reported before anything else. A result for a device that is no
            // longer bound is ignored entirely, without tracking. On success, the listing of the
            // current folder is refreshed.
            if (isCancel)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Update_Cancel"),
                    ResultType.Error, owner: ParentWindow);
                return;
            }

            if (!current)
            {
                return;
            }

            SettingsTrackingHelper.TrackResult(SettingsOperationType.LogUpload, result);
            if (result)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Device_RightItemLogUploadSuccess"),
                    ResultType.Error, owner: ParentWindow);
                GetCurrentPathFilesInfo();
            }
        });
    }

    private bool _isDownloadEnable;

    /// <summary>
    /// True when at least one entry is checked. It is recomputed by SelectAll and SelectChanged and
    /// cleared after each listing and on device change.
    /// </summary>
    public bool IsDownloadEnable
    {
        get => _isDownloadEnable;
        set => SetProperty(ref _isDownloadEnable, value);
    }

    public ICommand DownloadCommand => new DelegateCommand<object>(res =>
    {
        // The folder dialog is disposed when this block ends. The download itself runs as an
        // observed background task.
        using (var folderBrowserDialog = new FolderBrowserDialog())
        {
            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _ = ObserveFileOperationAsync(() => ExcuteDownload(folderBrowserDialog.SelectedPath));
            }
        }
    }, arg => true);

    private async Task ExcuteDownload(string selectedPath)
    {
        // The slot is claimed here. Once DownloadWithCurrentFtp marks the download as scheduled,
        // RunFileOperation owns the slot and releases it.
        if (NavigationPathList.Count == 0 || !TryBeginFtpOperation())
        {
            return;
        }

        var scheduled = false;
        try
        {
            await DownloadWithCurrentFtp(selectedPath, () => scheduled = true);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("FileManagement download setup failed", ex);
            // e.g. a folder that could not be listed: nothing is downloaded, and the user is told
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Download_NetworkError"),
                ResultType.Warning, owner: ParentWindow);
        }
        finally
        {
            // Any path that did not schedule a download, including an early return or an
            // exception, releases the slot here and then lists again for device changes that
            // arrived meanwhile.
            if (!scheduled)
            {
                EndFtpOperation();
            }
        }

        if (!scheduled)
        {
            await ReloadChangedDeviceAsync();
        }
    }

    private async Task DownloadWithCurrentFtp(string selectedPath, Action markScheduled)
    {
        var folder = NavigationPathList[^1];
        // The length of the current folder path is passed to both service calls so they agree; for
        // "/logs" it is 5.
        var substringLength = folder.FilePath.Length;
        // Only checked entries are passed, converted to service entries. When they resolve to no
        // files, a message is shown and nothing is scheduled.
        var downloadFilePaths = await _fileService.GetDownloadFilesAsync(
            FileList.Where(x => x.IsChecked).Select(ToFileEntry).ToList(),
            selectedPath,
            substringLength);
        if (downloadFilePaths.Count == 0)
        {
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"),
                ResultType.Error, owner: ParentWindow);
            return;
        }

        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Debugging_download"),
            StaticText = ResourceDictionaryManager.GetResource("Download_Wait"),
            IsCancelButtonVisible = true
        };
        progressWindow.SetOwner(ParentWindow);
        var isCancel = false;
        progressWindow.CancelCommand = new RelayCommand(_ =>
        {
            isCancel = true;
            _fileService.CancelDownload();
        });
        progressWindow.CloseAction = () =>
        {
            isCancel = true;
            _fileService.CancelDownload();
        };
        // The list of files was built across an await. If the service has since bound to another
        // endpoint, the method returns without scheduling, so the caller releases the slot.
        if (!IsCurrentFtpOperation())
        {
            return;
        }

        // Ownership is marked before ShowFileProgress, which may block in ShowDialog, and whose
        // RunFileOperation releases the slot.
        markScheduled();
        ShowFileProgress(progressWindow, () =>
            _fileService.DownloadAsync(
                selectedPath,
                downloadFilePaths,
                substringLength,
                (code, progress, msg) =>
                {
                    progressWindow.Dispatcher.Invoke(() =>
                    {
                        // Unlike the upload, the progress value is updated only for a success
                        // code. Code 18 selects the local-write text.
                        if (code != SUCCESS)
                        {
                            if (code == CANCEL)
                            {
                                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Download_Cancel"),
                                    ResultType.Error, owner: ParentWindow);
                            }
                            else if (!string.IsNullOrEmpty(msg))
                            {
                                ResultBox.Instance.ShowResult(msg, ResultType.Warning, owner: ParentWindow);
                            }
                            else
                            {
                                msg = ResourceDictionaryManager.GetResource("Download_NetworkError");
                                if (code == 18)
                                {
                                    msg = ResourceDictionaryManager.GetResource("Download_LocalWriteError");
                                }

                                ResultBox.Instance.ShowResult(msg, ResultType.Warning, owner: ParentWindow);
                            }
                        }
                        else
                        {
                            progressWindow.ProgressValue = progress;
                        }
                    });
                }), (result, current) =>
        {
            // Same order as the upload: cancellation first, then stale results are ignored, then
            // the result is tracked and success is reported.
            if (isCancel)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Download_Cancel"),
                    ResultType.Error, owner: ParentWindow);
                return;
            }

            if (!current)
            {
                return;
            }

            SettingsTrackingHelper.TrackResult(SettingsOperationType.LogDownload, result);
            if (result)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"),
                    ResultType.Error, owner: ParentWindow);
            }
        });
    }

    public static string GetAvailableFileName(string originalPath)
    {
        // Delegates to the static helper of the service and uses no instance state.
        return DeviceFileService.GetAvailableFileName(originalPath);
    }

    public ICommand DeleteCommand => new DelegateCommand<object>(res =>
    {
        DialogWindow dialogWindow = new DialogWindow(true);
        dialogWindow.SetOwner(ParentWindow);
        if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
        {
            dialogBoxViewModel.SetDialogType(DialogType.Delete, "");
            dialogBoxViewModel.Content = ResourceDictionaryManager.GetResource("ConfigFiles_Warning");
            dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("Schedule_DeleteTip2");
            dialogBoxViewModel.TipsVisibility = Visibility.Visible;

            // The deletion runs only when the user confirms. The checked entries are taken after
            // the slot is claimed. No progress window is used, so the close step does nothing, and
            // EndFtpOperation clears IsLoading afterwards.
            dialogBoxViewModel.ConfirmAsyncCallback = async () =>
            {
                if (!TryBeginFtpOperation())
                {
                    return;
                }

                IsLoading = true;
                var files = FileList.Where(x => x.IsChecked).Select(ToFileEntry).ToList();
                await RunFileOperation(() => _fileService.DeleteAsync(files), () => { }, (result, current) =>
                {
                    // The message and refresh happen only if the service is still bound to the
                    // same device.
                    if (!current)
                    {
                        return;
                    }

                    ResultBox.Instance.ShowResult(result
                            ? ResourceDictionaryManager.GetResource("ConfigFiles_DeleteSuccess")
                            : ResourceDictionaryManager.GetResource("ConfigFiles_DeleteFail"),
                        result ? ResultType.Error : ResultType.Warning, owner: ParentWindow);
                    GetCurrentPathFilesInfo();
                });
            };

            dialogWindow.ShowDialog();
        }
    }, arg => true);

    public ICommand RefreshCommand => new DelegateCommand<object>(res => { GetCurrentPathFilesInfo(); }, arg => true);

    private void GetCurrentPathFilesInfo()
    {
        _ = ObserveFileOperationAsync(() =>
        {
            // Lists the last breadcrumb again, or the root when there is none. No reset is
            // requested, so the trail is kept, and an empty trail gets its root entry after a
            // successful listing.
            var path = NavigationPathList.Count != 0 ? NavigationPathList[^1].FilePath : ROOT_PATH;
            return ListDirectory(path);
        });
    }
}
