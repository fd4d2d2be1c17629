/*
 * Backs an upgrade device list: the host pushes rows in through BindDevices and a package header
 * through SetPackageHeader, and the view model filters rows by alias, keeps five status counters
 * and a three-state select-all header in step with the rows, and turns row commands into calls on
 * IUpgradeListHost. Filtering never removes rows; SearchText only flips each row's IsVisibility,
 * and the counters and header state consider visible rows alone. Each row's PropertyChanged is
 * hooked when it enters Devices, so selection, state, status or visibility changes recompute the
 * header, and version changes recompute the customised-version flag. Upgrade, batch upgrade and
 * cancel check row eligibility inside their handlers, because every command's CanExecute returns
 * true.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Upgrade;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.UI.Common.View;
using Brireria.UI.Common.Enum;
using Brireria.UI.Device.Models.Upgrade;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Device.ViewModel.Configuration
{
    /// <summary>升级设备列表子 VM。</summary>
    public sealed class UpgradeDeviceListViewModel : ViewModelBase
    {
        /// <summary>
        /// Receives every upgrade, refresh and explanation request; the constructor rejects null,
        /// so handlers call it without checks.
        /// </summary>
        private readonly IUpgradeListHost _host;
        private string _searchText = string.Empty;
        private int _upgradeTotalCount;
        private int _upgradeSuccessCount;
        private int _upgradeFailedCount;
        private int _upgradingCount;
        private int _waitingStartCount;
        private UpgradeContentShowType _contentShowType;
        private bool? _isSelectedAll;
        /// <summary>
        /// Set only while UpdateIsSelectedAll assigns IsSelectedAll, so a recomputed header value
        /// is not pushed back onto the rows as if the user had clicked it.
        /// </summary>
        private bool _suppressSelectAllWriteBack;
        private bool _isPackageHeaderVisible;
        private string _packageHeaderName = string.Empty;
        private string _packageHeaderMeta = string.Empty;
        private string _upgradeSuccessText = string.Empty;

        /// <summary>
        /// Holds every bound row, including those hidden by the search; rows added here get their
        /// PropertyChanged hooked through OnDevicesCollectionChanged.
        /// </summary>
        public ObservableCollection<UpgradeDeviceModel> Devices { get; } = new();

        public UpgradeDeviceListViewModel(IUpgradeListHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            NLogHelper.LogInfo(LogModuleType.DeviceUi, "UpgradeDeviceListViewModel 构造");

            UpgradeSuccessText = ResolveUpgradeSuccessTextDefault();

            // Eligibility is checked inside each handler rather than through CanExecute, so the
            // buttons stay enabled and invalid clicks are logged and ignored.
            BatchUpgradeCommand = new DelegateCommand<object?>(_ => OnBatchUpgrade(), _ => true);
            UpgradeCommand = new DelegateCommand<object?>(OnUpgradeOne, _ => true);
            RefreshCommand = new DelegateCommand<object?>(_ => OnRefresh(), _ => true);
            ShowUpdateExplanationCommand = new DelegateCommand<object?>(OnShowUpdateExplanation, _ => true);
            CancelUpgradeCommand = new DelegateCommand<object?>(OnCancelUpgrade, _ => true);
            // Subscribed last, after the commands exist; from here on every Add to Devices updates
            // the header state and the customised-version flag.
            Devices.CollectionChanged += OnDevicesCollectionChanged;
        }

        /// <summary>
        /// Detaches the collection handler and the row handlers that the constructor and
        /// OnDevicesCollectionChanged attached.
        /// </summary>
        ~UpgradeDeviceListViewModel()
        {
            Devices.CollectionChanged -= OnDevicesCollectionChanged;
            UnsubscribeAllDevices();
            NLogHelper.LogInfo(LogModuleType.DeviceUi, "UpgradeDeviceListViewModel 析构");
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns false for an unchanged value, so retyping the same text does
                // not refilter or recount.
                if (!SetProperty(ref _searchText, value)) return;
                ApplySearchFilter();
            }
        }

        /// <summary>表头全选三态：true=全选 false=全不选 null=混合。UI 点击后回写行。</summary>
        public bool? IsSelectedAll
        {
            get => _isSelectedAll;
            set
            {
                if (!SetProperty(ref _isSelectedAll, value)) return;
                // A null value (mixed) is only ever shown, never applied; a UI click that yields
                // true or false selects or clears the visible checkable rows.
                if (_suppressSelectAllWriteBack || !value.HasValue) return;
                ApplySelectAll(value.Value);
            }
        }

        /// <summary>更新选定数据包时升级列表头部是否展示。</summary>
        public bool IsPackageHeaderVisible
        {
            get => _isPackageHeaderVisible;
            private set => SetProperty(ref _isPackageHeaderVisible, value);
        }

        /// <summary>升级列表头部：数据包名称（DisplayName，缺省时回落到 PkgVersion）。</summary>
        public string PackageHeaderName
        {
            get => _packageHeaderName;
            private set => SetProperty(ref _packageHeaderName, value);
        }

        /// <summary>升级列表头部：版本 + 设备产品信息（「版本 x.y.z.z  ｜  产品 TFF400、FFF100」）。</summary>
        public string PackageHeaderMeta
        {
            get => _packageHeaderMeta;
            private set => SetProperty(ref _packageHeaderMeta, value);
        }

        private bool _isShowUpgradePackageCheck;
        private bool _isShowDegradeToolTip;
        private bool _isShowCustomVersionToolTip;

        /// <summary>是否显示「防止降级」复选框(升级包配置决定)</summary>
        public bool IsShowUpgradePackageCheck
        {
            get => _isShowUpgradePackageCheck;
            set => SetProperty(ref _isShowUpgradePackageCheck, value);
        }

        /// <summary>是否显示「防止降级」说明图标(升级版本小于当前版本时才触发)</summary>
        public bool IsShowDegradeToolTip
        {
            get => _isShowDegradeToolTip;
            set => SetProperty(ref _isShowDegradeToolTip, value);
        }

        /// <summary>设备列表区是否展示「当前版本」定制版提示(列表中任一项匹配 CTM 即为 true)。</summary>
        public bool IsShowCustomVersionToolTip
        {
            get => _isShowCustomVersionToolTip;
            private set => SetProperty(ref _isShowCustomVersionToolTip, value);
        }

        /// <summary>升级包传输成功文案</summary>
        public string UpgradeSuccessText
        {
            get => _upgradeSuccessText;
            set => SetProperty(ref _upgradeSuccessText, value);
        }

        public int UpgradeTotalCount
        {
            get => _upgradeTotalCount;
            private set => SetProperty(ref _upgradeTotalCount, value);
        }

        public int UpgradeSuccessCount
        {
            get => _upgradeSuccessCount;
            private set => SetProperty(ref _upgradeSuccessCount, value);
        }

        public int UpgradeFailedCount
        {
            get => _upgradeFailedCount;
            private set => SetProperty(ref _upgradeFailedCount, value);
        }

        public int UpgradingCount
        {
            get => _upgradingCount;
            private set => SetProperty(ref _upgradingCount, value);
        }

        public int WaitingStartCount
        {
            get => _waitingStartCount;
            private set => SetProperty(ref _waitingStartCount, value);
        }

        public UpgradeContentShowType ContentShowType
        {
            get => _contentShowType;
            set => SetProperty(ref _contentShowType, value);
        }

        public ICommand BatchUpgradeCommand { get; }
        public ICommand UpgradeCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ShowUpdateExplanationCommand { get; }
        public ICommand CancelUpgradeCommand { get; }

        /// <summary>
        /// Replaces the whole list: each Add already fires the collection handler per row, then the
        /// filter, counters, header and version flag are recomputed once for the full set.
        /// </summary>
        public void BindDevices(System.Collections.Generic.IEnumerable<UpgradeDeviceModel> devices)
        {
            Devices.Clear();
            foreach (var d in devices) Devices.Add(d);
            ApplySearchFilter();
            UpdateIsSelectedAll();
            UpdateCustomVersionToolTip();
            NLogHelper.LogInfo(LogModuleType.DeviceUi, $"BindDevices count={Devices.Count} contentShowType={ContentShowType}");
        }

        public void SetPackageHeader(UpgradePackageSession? package)
        {
            // A null session or a session without PkgInfo hides the header and clears both texts,
            // so a stale package name is never shown.
            if (package?.PkgInfo == null)
            {
                IsPackageHeaderVisible = false;
                PackageHeaderName = string.Empty;
                PackageHeaderMeta = string.Empty;
                return;
            }

            IsPackageHeaderVisible = true;
            // 用户选择的数据包名称；名称为空时才退回 PkgVersion
            PackageHeaderName = !string.IsNullOrWhiteSpace(package.DisplayName)
                ? package.DisplayName
                : package.PkgInfo.PkgVersion ?? string.Empty;
            string version = package.PkgInfo.PkgVersion ?? "--";
            string products = string.IsNullOrWhiteSpace(package.PkgInfo.CommonSupportProductsStr)
                ? "--"
                : package.PkgInfo.CommonSupportProductsStr;
            // metadata 结构：版本号 + 支持的产品
            PackageHeaderMeta = $"{ResourceDictionaryManager.GetResource("Upgrade_Version")} {version}  ｜  {ResourceDictionaryManager.GetResource("Upgrade_Product")} {products}";
        }

        /// <summary>
        /// Counts only rows left visible by the search; with three visible rows in UpgradeSuccess,
        /// UpgradeFailed and NotStart the counters read 3, 1, 1, 0 (if that state is not
        /// upgrading), 1. Rows in any other state add to the total only.
        /// </summary>
        public void RefreshCounts()
        {
            // Materialised once so the five counts below run over the same snapshot.
            var visible = Devices.Where(x => x.IsVisibility).ToList();
            UpgradeTotalCount = visible.Count;
            UpgradeSuccessCount = visible.Count(x => x.UpgradeState == UpgradeState.UpgradeSuccess);
            UpgradeFailedCount = visible.Count(x => x.UpgradeState == UpgradeState.UpgradeFailed);
            UpgradingCount = visible.Count(x => x.UpgradeState.IsUpgrading());
            WaitingStartCount = visible.Count(x => x.UpgradeState == UpgradeState.NotStart);
            UpdateIsSelectedAll();
        }

        /// <summary>是否可参与批量升级/单设备升级</summary>
        public static bool IsRowCheckable(UpgradeDeviceModel d)
        {
            // Only an online row that is neither upgrading nor already succeeded qualifies, so a
            // failed online row can be retried.
            if (d.Status != DeviceStatus.Online) return false;
            if (d.UpgradeState.IsUpgrading()) return false;
            return d.UpgradeState != UpgradeState.UpgradeSuccess;
        }

        /// <summary>应用搜索过滤</summary>
        private void ApplySearchFilter()
        {
            // Whitespace-only text shows every row; otherwise string.Contains is an ordinal,
            // case-sensitive match on AliasName.
            bool empty = string.IsNullOrWhiteSpace(SearchText);
            foreach (var d in Devices)
                d.IsVisibility = empty || d.AliasName.Contains(SearchText);
            // Counters and the header state depend on visibility, so they are recomputed after
            // every filter pass.
            RefreshCounts();
        }

        /// <summary>表头全选回写可见且可勾选的行</summary>
        private void ApplySelectAll(bool selected)
        {
            // Rows that are hidden, offline, upgrading or already succeeded keep their current
            // selection.
            foreach (var d in Devices.Where(d => d.IsVisibility && IsRowCheckable(d)))
                d.IsSelected = selected;
            // The header counts every visible row, so selecting all while a visible offline row
            // stays unchecked makes the header read null rather than true.
            UpdateIsSelectedAll();
        }

        /// <summary>外部触发全选三态刷新（如启动异步预检完成后重算 IsSelectedAll）。</summary>
        public void RefreshSelectAllState() => UpdateIsSelectedAll();

        /// <summary>行选变动后刷新表头全选状态（三态）</summary>
        private void UpdateIsSelectedAll()
        {
            // 三态：全选 true；全不选 false；否则 null
            var visible = Devices.Where(d => d.IsVisibility).ToList();
            // An empty visible set reads as false, so the header never shows checked for an empty
            // list; e.g. two of three visible rows selected gives null.
            bool? next = visible.Count == 0 || visible.All(d => !d.IsSelected) ? false
                : visible.All(d => d.IsSelected) ? true
                : null;

            // The flag is cleared in finally so a throwing handler cannot leave the header
            // permanently cut off from the rows.
            _suppressSelectAllWriteBack = true;
            try { IsSelectedAll = next; }
            finally { _suppressSelectAllWriteBack = false; }
        }

        /// <summary>
        /// Works only on the rows listed in OldItems and NewItems of the event, then recomputes
        /// header state and the version flag.
        /// </summary>
        private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // 订阅/反订阅行级 PropertyChanged
            if (e.OldItems != null)
                foreach (UpgradeDeviceModel d in e.OldItems)
                    d.PropertyChanged -= OnDevicePropertyChanged;
            if (e.NewItems != null)
                foreach (UpgradeDeviceModel d in e.NewItems)
                    d.PropertyChanged += OnDevicePropertyChanged;

            UpdateIsSelectedAll();
            UpdateCustomVersionToolTip();
        }

        /// <summary>析构时取消所有行订阅</summary>
        private void UnsubscribeAllDevices()
        {
            foreach (var d in Devices)
                d.PropertyChanged -= OnDevicePropertyChanged;
        }

        /// <summary>行级属性变化：同步状态后刷新 IsSelectedAll</summary>
        private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A selected row that leaves Online is deselected; that assignment re-enters this
            // handler with IsSelected and refreshes the header before the Status branch below does
            // it again.
            if (e.PropertyName == nameof(UpgradeDeviceModel.Status) && sender is UpgradeDeviceModel d &&
                d.Status != DeviceStatus.Online && d.IsSelected)
            {
                d.IsSelected = false;
            }

            // These are the row properties the header state reads, directly or through visibility
            // and eligibility.
            if (e.PropertyName is nameof(UpgradeDeviceModel.IsSelected)
                or nameof(UpgradeDeviceModel.UpgradeState)
                or nameof(UpgradeDeviceModel.IsVisibility)
                or nameof(UpgradeDeviceModel.Status))
            {
                UpdateIsSelectedAll();
            }

            // Only version text feeds the customised-version flag, so other changes skip the scan
            // over Devices.
            if (e.PropertyName is nameof(UpgradeDeviceModel.TerminalMainVersion)
                or nameof(UpgradeDeviceModel.SystemVersion))
            {
                UpdateCustomVersionToolTip();
            }
        }

        private void OnBatchUpgrade()
        {
            // Selected rows that have since gone offline, started upgrading or succeeded are
            // dropped here, so only eligible rows reach the host.
            var sns = Devices.Where(d => d.IsSelected && IsRowCheckable(d)).Select(d => d.DeviceModel.Sn).ToList();
            NLogHelper.LogInfo(LogModuleType.DeviceUi, $"BatchUpgrade count={sns.Count} sns=[{string.Join(",", sns)}]");
            // With nothing eligible the command ends silently after logging; no confirmation
            // dialog appears.
            if (sns.Count == 0)
            {
                return;
            }
            if (!ConfirmBatchUpgrade())
            {
                NLogHelper.LogInfo(LogModuleType.DeviceUi, "BatchUpgrade 用户取消确认");
                return;
            }
            // The host receives the list of Sn values in Devices order.
            _host.UpgradeSelected(sns);
        }
        /// <summary>二次确认弹窗。</summary>
        private static bool ConfirmBatchUpgrade()
        {
            // If the dialog's DataContext is not a DialogBoxViewModel, no dialog is shown and the
            // result stays false, which cancels the batch.
            var dlg = new DialogWindow(true);
            bool confirmed = false;
            if (dlg.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.Confirm, ResourceDictionaryManager.GetResource("Upgrade_AllTip1"));
                vm.TipsVisibility = Visibility.Visible;
                vm.ContentTip = ResourceDictionaryManager.GetResource("Upgrade_AllTip2");
                // The callbacks only set the local flag; closing the dialog without either leaves
                // it false.
                vm.ConfirmCallback = () => confirmed = true;
                vm.CancelCallback = () => confirmed = false;
                dlg.ShowDialog();
            }
            return confirmed;
        }

        /// <summary>
        /// Expects the row's Sn as a string command parameter; any other parameter is logged as a
        /// warning.
        /// </summary>
        private void OnUpgradeOne(object? obj)
        {
            if (obj is string sn)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceUi, "UpgradeOne sn=" + sn);
                // The first row with a matching Sn is used, hidden rows included; eligibility is
                // rechecked because the row may have changed since it was drawn.
                var item = Devices.FirstOrDefault(x => x.DeviceModel.Sn == sn);
                if (item == null || !IsRowCheckable(item))
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceUi, $"UpgradeOne 跳过不可操作行 sn={sn} status={item?.Status} state={item?.UpgradeState}");
                    return;
                }
                // 单设备入口把该行置为选中再交给宿主升级
                item.IsSelected = true;
                _host.UpgradeOne(sn);
            }
            else
            {
                NLogHelper.LogWarn(LogModuleType.DeviceUi, $"UpgradeOne 无效参数 obj={obj}");
            }
        }

        private void OnRefresh()
        {
            NLogHelper.LogInfo(LogModuleType.DeviceUi, "RefreshCommand 触发");
            // The returned task is discarded; the command returns at once and any outcome is
            // handled inside the host.
            _ = _host.RefreshAsync();
        }

        /// <summary>
        /// 单设备查看升级说明：转发给宿主
        /// </summary>
        private void OnShowUpdateExplanation(object? obj)
        {
            // Forwards the Sn without looking it up in Devices, so the host decides what an
            // unknown Sn means.
            if (obj is string sn && !string.IsNullOrWhiteSpace(sn))
            {
                NLogHelper.LogInfo(LogModuleType.DeviceUi, "ShowUpdateExplanation sn=" + sn);
                _host.ShowUpdateExplanation(sn);
            }
            else
            {
                NLogHelper.LogWarn(LogModuleType.DeviceUi, $"ShowUpdateExplanation 无效参数 obj={obj}");
            }
        }

        /// <summary>
        /// 单设备取消升级：将该行 UpgradeState 重置为 NotStart
        /// </summary>
        private void OnCancelUpgrade(object? obj)
        {
            // Null, non-string and blank parameters are rejected with a warning.
            if (obj is not string sn || string.IsNullOrWhiteSpace(sn)) {
                NLogHelper.LogWarn(LogModuleType.DeviceUi, $"CancelUpgrade 无效参数 obj={obj}");
                return;
            }
            var item = Devices.FirstOrDefault(x => x.DeviceModel.Sn == sn);
            if (item == null) {
                NLogHelper.LogInfo(LogModuleType.DeviceUi, "CancelUpgrade 未找到 sn=" + sn);
                return;
            }
            // 只有排队中才允许取消
            if (item.UpgradeState != UpgradeState.Waiting)
            {
                NLogHelper.LogInfo(LogModuleType.DeviceUi, $"CancelUpgrade 忽略非 Waiting 状态 sn={sn} state={item.UpgradeState}");
                return;
            }
            // Only the row's state goes back to NotStart; its selection is left as it was, so it
            // remains part of the next batch if still eligible.
            item.UpgradeState = UpgradeState.NotStart;
            // 刷新列表级计数
            RefreshCounts();
            NLogHelper.LogInfo(LogModuleType.DeviceUi, "CancelUpgrade sn=" + sn + " → NotStart");
        }

        private void UpdateCustomVersionToolTip()
        {
            // Scans all rows, hidden or not, and matches "CTM" case-insensitively in either
            // version string; null or empty versions never match.
            IsShowCustomVersionToolTip = Devices.Any(item =>
                (!string.IsNullOrEmpty(item.TerminalMainVersion) && item.TerminalMainVersion.Contains("CTM", StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(item.SystemVersion) && item.SystemVersion.Contains("CTM", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Application.Current 可能为 null, 直接调用 GetResource 会抛 NullReferenceException
        /// 单元测试与启动早期都可能进入此路径，故 ResourceDictionaryManager 不可用时回退到资源键本身。
        /// </summary>
        private static string ResolveUpgradeSuccessTextDefault()
        {
            try
            {
                if (Application.Current?.Resources != null)
                    return ResourceDictionaryManager.GetResource("Upgrade_SuccessText");
            }
            catch
            {
                // 在测试或 WPF 未就绪环境下吞掉异常，避免 ViewModel 构造失败。
            }
            // Reached both when no resources are loaded and when GetResource throws.
            return "Upgrade_SuccessText";
        }
    }
}
