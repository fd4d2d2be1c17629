/*
 * Backs a master-detail upgrade panel: a list of upgrade packages on one side and the selected
 * package's devices on the other. Package data and selection come from the UpgradeService
 * singleton. SyncFromService rebuilds Packages, optionally filtered by upgrade method, and mirrors
 * the service's selection into Selected. The upload, delete and select commands either call the
 * service or hand the result to callbacks supplied by the host. Every change to Selected
 * re-evaluates whether delete is enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.CommonConfig.Config;

namespace Brireria.UI.Device.ViewModel.Configuration
{
    /// <summary>
    /// 升级包面板主从模式：左侧包列表 + 右侧设备明细。
    /// 通过 UpgradeService 暴露的 API 取数据，点击包时回调外部。
    /// </summary>
    public sealed class UpgradePackagePanelViewModel : ViewModelBase
    {
        /// <summary>
        /// The open-file dialog shows only .nuzip upgrade packages.
        /// </summary>
        private const string UpgradeFileFilter = "(*.nuzip)|*.nuzip";

        /// <summary>
        /// Awaited by OnUpload with the chosen file's full path. When it is null, the dialog still
        /// runs and the upgrade path is still cached, but no upload starts.
        /// </summary>
        private readonly Func<string, Task> _onUploadPath;  // 上传文件后回调宿主（如切模式）
        private readonly Action<string> _onPackageSelected;  // 包被选中（包 ID）
        private readonly Action<string, bool> _onPackageDeleted;  // 删除后回调（包 ID, 是否当前选中包）
        /// <summary>
        /// Only ever set to a member of Packages or to null, because SyncFromService and OnSelect
        /// both look the package up in Packages.
        /// </summary>
        private UpgradePackageSession? _selected;
        private readonly DelegateCommand<object> _deleteCommand;
        private readonly DelegateCommand<object> _uploadCommand;
        /// <summary>
        /// While true, UploadCommand is disabled, so a second upload cannot start during an awaited
        /// one.
        /// </summary>
        private bool _isUploading;

        public ObservableCollection<UpgradePackageSession> Packages { get; } = new();

        public UpgradePackagePanelViewModel(
            Func<string, Task> onUploadPath,
            Action<string>? onPackageSelected,
            Action<string, bool>? onPackageDeleted)
        {
            _onUploadPath = onUploadPath;
            _onPackageSelected = onPackageSelected;
            _onPackageDeleted = onPackageDeleted;

            NLogHelper.LogInfo(LogModuleType.Upgrade, "UpgradePackagePanelViewModel 构造");

            // The can-execute predicate reads IsUploading, so the IsUploading setter must raise
            // CanExecuteChanged for the button to update.
            _uploadCommand = new DelegateCommand<object>(_ => OnUpload(), _ => !IsUploading);
            UploadCommand = _uploadCommand;
            // CanDeletePackage falls back to Selected when the parameter is not a string, so
            // changes to Selected must refresh this command.
            _deleteCommand = new DelegateCommand<object>(OnDelete, CanDeletePackage);
            DeleteCommand = _deleteCommand;
            // Always enabled; OnSelect validates the parameter itself and ignores bad ids.
            SelectCommand = new DelegateCommand<object>(OnSelect, _ => true);
        }

        /// <summary>
        /// The finalizer only logs, which helps show when the panel is collected.
        /// </summary>
        ~UpgradePackagePanelViewModel()
        {
            NLogHelper.LogInfo(LogModuleType.Upgrade, "UpgradePackagePanelViewModel 析构");
        }

        public UpgradePackageSession? Selected
        {
            get => _selected;
            set
            {
                // When SetProperty reports no change, the dependent notification and the command
                // refresh are skipped.
                if (!SetProperty(ref _selected, value)) return;
                RaisePropertyChanged(nameof(SelectedPackageId));
                RefreshDeleteCommand();
            }
        }

        /// <summary>当前选中包 ID，供子视图 ViewModel 订阅刷新（与 <see cref="Selected"/> 解耦）。</summary>
        public string? SelectedPackageId => Selected?.PackageId;

        public bool IsUploading
        {
            get => _isUploading;
            private set
            {
                if (!SetProperty(ref _isUploading, value)) return;
                _uploadCommand.RaiseCanExecuteChanged();
            }
        }

        public ICommand UploadCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SelectCommand { get; }

        /// <summary>
        /// 从 UpgradeService 拉取最新包列表。<see cref="autoSelect"/>=false 时不碰 UpgradeService.SelectPackage，
        /// 只有当 Service 已选中的包属于 <c>filterMethod</c> 时才镜像到 Selected——避免模式切换时被强迫选中
        /// 与该模式无关的包，进而污染前端过滤后的「当前选中」、让删按钮永远删错/删不掉。
        /// </summary>
        public void SyncFromService(UpgradeMethodType? filterMethod = null, bool autoSelect = true)
        {
            // The list is cleared and refilled on every sync, so it always reflects the service's
            // current LocalPackages after the filter.
            Packages.Clear();
            foreach (var pkg in UpgradeService.Instance.LocalPackages)
            {
                // With no filter every package is kept; with a filter only packages whose Method
                // matches are kept.
                if (filterMethod.HasValue && pkg.Method != filterMethod.Value) continue;
                Packages.Add(pkg);
            }

            UpgradePackageSession? target = null;
            if (autoSelect)
            {
                var serviceSelected = UpgradeService.Instance.SelectedPackage;
                if (serviceSelected != null
                    && (!filterMethod.HasValue || serviceSelected.Method == filterMethod.Value))
                {
                    // The match is looked up by id in the filtered list rather than taken from the
                    // service directly. This keeps Selected pointing at an entry of Packages.
                    target = Packages.FirstOrDefault(p => p.PackageId == serviceSelected.PackageId);
                }

                // Example: the filter is method A but the service has a method-B package selected.
                // target stays null, falls back to the first method-A package, and the service is
                // then told to select it. With an empty list target remains null.
                target ??= Packages.FirstOrDefault();
                // SelectPackage is called only when the service's selection differs, so a sync
                // that matches the service makes no extra call.
                if (target != null
                    && UpgradeService.Instance.SelectedPackage?.PackageId != target.PackageId)
                {
                    UpgradeService.Instance.SelectPackage(target.PackageId);
                }
            }
            else
            {
                // Mirror-only path: the service's selection is never changed. If it does not match
                // the filter, Selected becomes null.
                var serviceSelected = UpgradeService.Instance.SelectedPackage;
                if (serviceSelected != null
                    && (!filterMethod.HasValue || serviceSelected.Method == filterMethod.Value))
                {
                    target = Packages.FirstOrDefault(p => p.PackageId == serviceSelected.PackageId);
                }
            }

            Selected = target;
            NLogHelper.LogInfo(LogModuleType.Upgrade,
                $"PackagePanel SyncFromService filter={filterMethod} autoSelect={autoSelect} count={Packages.Count} selected={Selected?.PackageId}");
        }

        private async void OnUpload()
        {
            NLogHelper.LogInfo(LogModuleType.Upgrade, "PackagePanel 点击上传");

            string initialDir = ResolveUpgradeFileDialogInitialDirectory(
                CommonConfigSp.GetInstance().GetUpgradePath());

            var dlg = new OpenFileDialog
            {
                Filter = UpgradeFileFilter,
                InitialDirectory = initialDir
            };

            // ShowDialog returns a nullable bool, so both false and null count as cancel.
            if (dlg.ShowDialog() != true)
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, "PackagePanel 上传取消");
                return;
            }

            // The chosen folder is remembered for the next dialog unless it is a UNC or mapped
            // network path; such paths are only logged.
            var selectedDir = Path.GetDirectoryName(dlg.FileName);
            if (!string.IsNullOrEmpty(selectedDir) && !FileHelper.IsUncOrNetworkMappedPath(selectedDir))
            {
                CommonConfigSp.GetInstance().UpdateUpgradePath(selectedDir);
            }
            else if (!string.IsNullOrEmpty(selectedDir))
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"PackagePanel 跳过缓存网络路径 UpgradePath: {selectedDir}");
            }

            var file = Path.GetFileName(dlg.FileName);
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"PackagePanel 上传选包 file={file}");
            if (_onUploadPath == null) return;
            // The finally block resets IsUploading even if the callback throws, so the upload
            // button is re-enabled.
            IsUploading = true;
            try
            {
                await _onUploadPath(dlg.FileName);
            }
            finally
            {
                IsUploading = false;
            }
        }

        private void OnDelete(object? param)
        {
            var target = ResolvePackage(param);
            if (target == null)
            {
                NLogHelper.LogWarn(LogModuleType.Upgrade, "PackagePanel 删除无目标包");
                return;
            }

            // Checked again here because the command can be executed without CanExecute being
            // consulted first.
            if (!target.CanDelete)
            {
                NLogHelper.LogWarn(LogModuleType.Upgrade,
                    $"PackagePanel 删除拒绝 id={target.PackageId} HasUpgrading={target.HasUpgradingDevices} deviceCount={target.Devices.Count}");
                return;
            }

            var packageId = target.PackageId!;
            // Read before removal so the callback learns whether the removed package was the
            // service's selection at the time it was deleted.
            var deletedWasSelected = UpgradeService.Instance.SelectedPackage?.PackageId == packageId;

            // Packages is not changed here; the removed entry stays in the list until the next
            // SyncFromService.
            UpgradeService.Instance.RemoveLocalPackage(packageId);

            NLogHelper.LogInfo(LogModuleType.Upgrade,
                $"PackagePanel 删除成功 id={packageId} deletedWasSelected={deletedWasSelected}");
            _onPackageDeleted?.Invoke(packageId, deletedWasSelected);
        }

        private void OnSelect(object? param)
        {
            // The command parameter must be the package id string; anything else is logged and
            // ignored.
            if (param is not string packageId)
            {
                NLogHelper.LogWarn(LogModuleType.Upgrade, $"PackagePanel Select 无效参数 param={param}");
                return;
            }

            var target = Packages.FirstOrDefault(p => p.PackageId == packageId);
            if (target == null)
            {
                NLogHelper.LogWarn(LogModuleType.Upgrade, $"PackagePanel Select 未找到 id={packageId}");
                return;
            }

            // The local selection is set before the service is told, and the host callback runs
            // last.
            Selected = target;
            UpgradeService.Instance.SelectPackage(packageId);

            NLogHelper.LogInfo(LogModuleType.Upgrade,
                $"PackagePanel Select id={packageId} displayName={target.DisplayName} deviceCount={target.Devices.Count}");
            _onPackageSelected?.Invoke(packageId);
        }

        private UpgradePackageSession? ResolvePackage(object? param)
        {
            // 参数为 PackageId 字符串时按 PackageId 反查 Packages 集合，否则回退到当前选中项。
            if (param is string packageId)
            {
                // Returns null for an id that is not in the current filtered list, even if the
                // service still holds that package.
                return Packages.FirstOrDefault(p => p.PackageId == packageId);
            }
            return Selected;
        }

        private bool CanDeletePackage(object? param)
        {
            // The comparison with true turns a missing package, where the result is null, into
            // false.
            return ResolvePackage(param)?.CanDelete == true;
        }

        private void RefreshDeleteCommand()
        {
            _deleteCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Example: a cached network path, a blank path or a folder that no longer exists each give
        /// the Desktop folder; an existing local folder is returned unchanged.
        /// </summary>
        private static string ResolveUpgradeFileDialogInitialDirectory(string? cachedPath)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            if (string.IsNullOrWhiteSpace(cachedPath))
            {
                return desktop;
            }

            if (FileHelper.IsUncOrNetworkMappedPath(cachedPath))
            {
                return desktop;
            }

            if (!Directory.Exists(cachedPath))
            {
                return desktop;
            }

            return cachedPath;
        }
    }
}
