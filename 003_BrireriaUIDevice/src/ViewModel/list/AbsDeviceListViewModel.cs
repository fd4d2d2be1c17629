/*
 * Abstract view model for a device tree. It holds the tree supplied by DeviceListService, filters
 * it in place by search text and status, counts devices by status and publishes those counts. It
 * also keeps a multi-select set in step with plain, Ctrl and Shift clicks. Clicks go through
 * HandleClickWithModifiers or LeftClick into OnItemSelected and the selection helpers, which
 * update SelectedDevices and its HashSet mirror, raise MainPageSelectionChanged and publish
 * "SelectDeviceTreeItem". A single selection is published after a debounce, and a version counter
 * lets a batch publish cancel a stale single one. New search trees reach the UI thread through a
 * coalescing refresh loop guarded by interlocked flags.
 */
using Base.MessageCenter;
using Config;
using Config.Models;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Component.Menus;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.Models;
using Brireria.UI.Device.View;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static Brireria.Base.Utils.Helper.ResourceDictionaryManager;

namespace Brireria.UI.Device.ViewModel.List
{
    /// <summary>
    /// 设备列表视图模型
    /// </summary>
    public abstract class AbsDeviceListViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Shared service instance: group edits, device removal, batch logout and persistence all
        /// go through it, and its callbacks hand back the rebuilt tree.
        /// </summary>
        protected readonly DeviceListService _deviceListService = DeviceListService.Instance;

        /// <summary>
        /// Set once SelectedTreeViewItems restores the saved selection during a tree refresh; while
        /// it is true, later refresh passes skip the restore step.
        /// </summary>
        protected bool IsSetDefaultSelectDevice = false;

        /// <summary>
        /// 选中设备状态发布版本号（调试：单发延后 vs 多选并发）
        /// </summary>
        private long _selectDevicePublishVersion;

        /// <summary>
        /// 设备树刷新 UI 任务合并状态（内部使用）
        /// </summary>
        private int _isTreeRefreshScheduled;

        /// <summary>
        /// 1 while RunPendingTreeRefreshOnUiThread is inside its refresh loop; a second entry that
        /// finds it set marks the tree dirty and reschedules instead of running a nested pass.
        /// </summary>
        private int _isTreeRefreshRunning;
        /// <summary>
        /// 1 when a newer tree arrived after the current pass began; the refresh loop repeats while
        /// it can swap this flag from 1 back to 0.
        /// </summary>
        private int _treeRefreshDirty;
        #region 属性定义

        /// <summary>
        /// Backing field for the bound tree; after UpdateTreeViewItemsToView it refers to the same
        /// object as _searchTreeViewItems, so filtering one changes what the other shows.
        /// </summary>
        private TreeGroupItemModel _treeViewItems;
        /// <summary>
        /// 设备树视图项
        /// </summary>
        public TreeGroupItemModel TreeViewItems
        {
            get => _treeViewItems;
            set => SetProperty(ref _treeViewItems, value);
        }

        /// <summary>
        /// Debouncer with zero delay for search refreshes; the action handed to it must call the
        /// completion callback it receives, as the SearchText setter does after refreshing.
        /// </summary>
        private readonly ActionDebouncer<object> _searchTextChangedDebouncer = new ActionDebouncer<object>(TimeSpan.Zero);

        /// <summary>
        /// 单设备选中 publish 防抖：若在窗口内加选第二台则取消单发，只发一次 IList 避免预览先单播再变多选
        /// </summary>
        private readonly ActionDebouncer<object> _selectDeviceMessageDebouncer = new ActionDebouncer<object>(TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// True only when the root has at least one visible direct child; deeper visibility is not
        /// inspected here.
        /// </summary>
        private bool _hasTreeViewItems;

        /// <summary>
        /// 是否有可见的树视图项
        /// </summary>
        public bool HasTreeViewItems
        {
            get => _hasTreeViewItems;
            set => SetProperty(ref _hasTreeViewItems, value);
        }

        /// <summary>
        /// Latest tree from SearchDevicesHandle; UpdateTreeViewItemsToView filters this object in
        /// place and then binds it, and while it is null that method leaves TreeViewItems as it is
        /// and only recounts.
        /// </summary>
        private TreeGroupItemModel _searchTreeViewItems;
        /// <summary>
        /// Starts true, so the view is in its searching state until the first refresh that has a
        /// tree sets it to false.
        /// </summary>
        private bool _isSearching = true;
        public bool IsSearching
        {
            get => _isSearching;
            set => SetProperty(ref _isSearching, value);
        }

        /// <summary>
        /// Remembers that the previous refresh filtered the tree; when all conditions are cleared
        /// the next refresh filters once more with All and empty text, which makes every node
        /// visible again, and then this flag drops to false so later refreshes skip filtering.
        /// </summary>
        private bool _filterActive;

        /// <summary>
        /// Written both by the SearchText setter and by SearchDevices; the latter bypasses the
        /// setter, so it raises no change notification, sends no tracking and refreshes at once
        /// without debounce.
        /// </summary>
        private string _searchText;
        /// <summary>
        /// 搜索文本
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Only a real change schedules work; assigning the same text does nothing.
                if (SetProperty(ref _searchText, value))
                {
                    // The debounce request is queued on the UI dispatcher at Background priority,
                    // so it runs after pending higher-priority UI work such as input and
                    // rendering.
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        _searchTextChangedDebouncer.Debounce((_, resquestBack) =>
                        {
                            // Reads the field when the debounced action runs rather than the value
                            // captured at assignment, so the refresh uses the latest text;
                            // whitespace-only text still refreshes and filters but is not tracked.
                            if (!string.IsNullOrWhiteSpace(_searchText))
                            {
                                TrackingPointManager.Instance.TryTrackScreenGroup(ScreenGroupOperationType.Search, () => TrackingPointBuilder.BuildScreenGroupProperties(ScreenGroupOperationType.Search, _searchText, ""));
                            }
                            UpdateTreeViewItemsToView();
                            // Tells the debouncer that this run has finished.
                            resquestBack?.Invoke();
                        }, null);

                    }, true, DispatcherPriority.Background);
                }
            }
        }


        /// <summary>
        /// 当前选中的设备（单选，向后兼容）
        /// </summary>
        private static TreeItemModel _selectedDevice;

        /// <summary>
        /// 上次选中的设备状态
        /// </summary>
        private static DeviceStatus? _selectedDeviceStatue;

        // ==================== 多选相关属性 ====================

        /// <summary>
        /// 选中的设备集合
        /// </summary>
        public ObservableCollection<TreeDeviceItemModel> SelectedDevices { get; }

        /// <summary>
        /// 选中设备数量
        /// </summary>
        public int SelectedDeviceCount =>
            SelectedDevices?.Count ?? 0;

        /// <summary>
        /// 是否处于多选模式（选中设备数量 > 1）
        /// </summary>
        public bool IsMultiSelectMode =>
            SelectedDeviceCount > 1;

        /// <summary>
        /// 上一次点击的项（用于Shift范围选择的锚点）
        /// </summary>
        private TreeItemModel _lastClickedItem;

        /// <summary>
        /// Shift 范围起点锚点（相邻 Shift 会沿用首次 Shift 选择的起点）
        /// </summary>
        private TreeItemModel _shiftStartAnchor;

        /// <summary>
        /// Ctrl 批量多选锚点（相邻 Ctrl 会沿用首次 Ctrl 选择的起点）
        /// </summary>
        private TreeItemModel _ctrlStartAnchor;

        /// <summary>
        /// 标记当前选中的组节点
        /// </summary>
        private TreeGroupItemModel _currentSelectedGroup;

        /// <summary>
        /// 用于快速检查设备是否已在多选集合中的 HashSet（O(1) 查找，替代 O(n) 的 Contains）
        /// </summary>
        private HashSet<TreeDeviceItemModel> _selectedDevicesSet;

        /// <summary>
        /// 标记是否正在批量操作，批量处理集合变化事件时抑制单次事件触发
        /// </summary>
        private bool _isBatchUpdating;

        /// <summary>
        /// 设备总数
        /// </summary>
        private int _allCount;
        public int AllCount
        {
            get => _allCount;
            set
            {
                SetProperty(ref _allCount, value);
                // Publishes from the UI dispatcher on every assignment, even when SetProperty
                // reports no change; each count has its own "DeviceStateChanged_" message key.
                TaskAsyncHelper.ToUiDispatcher(() => MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStateChanged_AllCount", value)));
            }
        }

        /// <summary>
        /// 可用设备数
        /// </summary>
        private int _onlineLoggedCount;
        public int OnlineLoggedCount
        {
            get => _onlineLoggedCount;
            set
            {
                SetProperty(ref _onlineLoggedCount, value);
                // Holds the number of LoginOk devices from CalculateDeviceStats;
                // FirstSelectOnlineDevice uses it as its entry guard.
                TaskAsyncHelper.ToUiDispatcher(() => MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStateChanged_OnlineLoggedCount", value)));
            }
        }

        /// <summary>
        /// 在线未登录设备数
        /// </summary>
        private int _onlineNotLoggedCount;
        public int OnlineNotLoggedCount
        {
            get => _onlineNotLoggedCount;
            set
            {
                SetProperty(ref _onlineNotLoggedCount, value);
                // Holds the number of devices whose status is OnlineNotLogged.
                TaskAsyncHelper.ToUiDispatcher(() => MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStateChanged_OnlineNotLoggedCount", value)));
            }
        }

        /// <summary>
        /// 离线设备数
        /// </summary>
        private int _offlineCount;
        public int OfflineCount
        {
            get => _offlineCount;
            set
            {
                SetProperty(ref _offlineCount, value);
                // Holds the number of devices whose status is LoginOut.
                TaskAsyncHelper.ToUiDispatcher(() => MessageCenter.Instance.Publish(this, new MessageEventArgs("DeviceStateChanged_OfflineCount", value)));
            }
        }
        /// <summary>
        /// /子菜单上下文菜单
        /// </summary>
        private ContextMenu _deviceContextItems;

        /// <summary>
        /// Each right click replaces this with a newly built menu from RightClick; a right click on
        /// anything other than a device or group leaves the previous menu in place.
        /// </summary>
        public ContextMenu DeviceContextItems
        {
            get => _deviceContextItems;
            set => SetProperty(ref _deviceContextItems, value);
        }

        /// <summary>
        /// Starts at All, so no status filter applies until CurrentFilterType is changed.
        /// </summary>
        private DeviceFilterType _currentFilterType = DeviceFilterType.All;
        #endregion

        #region 命令定义
        /// <summary>
        /// The group commands receive the TreeGroupItemModel as CommandParameter from
        /// CreateGroupContextMenu; their handlers ignore parameters of any other type.
        /// </summary>
        public ICommand AddSubGroupCommand { get; }
        public ICommand UninstallGroupCommand { get; }
        public ICommand RenameCommand { get; }
        public DelegateCommand<TreeDeviceItemModel> DeviceDeleteCommand { get; }
        public ICommand LeftClickCommand { get; }

        /// <summary>
        /// 批量修改密码命令
        /// </summary>
        public DelegateCommand<object> BatchChangePasswordCommand { get; }

        /// <summary>
        /// 批量退出登录命令
        /// </summary>
        public DelegateCommand<object> BatchLogoutCommand { get; }

        /// <summary>
        /// 批量删除离线设备命令
        /// </summary>
        public DelegateCommand<object> BatchDeleteOfflineCommand { get; }

        public DelegateCommand<object> RightClickCommand { get; set; }

        /// <summary>
        /// 拖拽处理实例
        /// </summary>
        public DeviceDropHandler DeviceDropHandler { get; }
        /// <summary>
        /// 全选设备命令
        /// </summary>
        public ICommand SelectAllDevicesCommand { get; }

        /// <summary>
        /// 清除选中命令
        /// </summary>
        public ICommand ClearSelectionCommand { get; }
        #endregion

        #region 抽象方法和构造函数

        /// <summary>
        /// Builds the drop handler and commands, then wires the SelectedDevices change handler that
        /// keeps the count bindings current.
        /// </summary>
        public AbsDeviceListViewModel()
            : base(false)
        {
            // The drop handler is given this view model, so drag and drop operations can call back
            // into it.
            DeviceDropHandler = new DeviceDropHandler(this);

            // 初始化命令
            AddSubGroupCommand = new DelegateCommand<object>(OnAddSubGroupCommand);
            UninstallGroupCommand = new DelegateCommand<object>(OnUninstallGroupCommand);
            DeviceDeleteCommand = new DelegateCommand<TreeDeviceItemModel>(OnDeviceDeleteCommand);
            RenameCommand = new DelegateCommand<object>(OnRenameCommand);
            // The batch and selection commands ignore their object parameter and work from the
            // current SelectedDevices instead.
            SelectAllDevicesCommand = new DelegateCommand<object>(OnSelectAllDevices);
            ClearSelectionCommand = new DelegateCommand<object>(OnClearSelection);
            BatchChangePasswordCommand = new DelegateCommand<object>(OnBatchChangePassword);
            BatchLogoutCommand = new DelegateCommand<object>(OnBatchLogout);
            BatchDeleteOfflineCommand = new DelegateCommand<object>(OnBatchDeleteOffline);

            // 初始化多选集合
            SelectedDevices = new ObservableCollection<TreeDeviceItemModel>();
            // The HashSet mirrors SelectedDevices for constant-time membership tests; every add
            // and remove in this class updates both together, and ClearMultiSelectionInternal
            // clears both.
            _selectedDevicesSet = new HashSet<TreeDeviceItemModel>();
            // Outside a batch, each single add, remove or clear raises SelectedDeviceCount and
            // IsMultiSelectMode; batch methods set _isBatchUpdating and raise the pair once when
            // they finish.
            SelectedDevices.CollectionChanged += (s, e) =>
            {
                // 批量操作时抑制集合变化事件处理，避免触发中间态
                if (_isBatchUpdating) { return; }
                // A failing notification handler is logged and swallowed, so the Add, Remove or
                // Clear that raised the event still returns normally.
                try
                {
                    RaisePropertyChanged(nameof(SelectedDeviceCount));
                    RaisePropertyChanged(nameof(IsMultiSelectMode));
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"SelectedDevices 集合变化通知失败: {ex.Message}");
                }
            };
        }

        #endregion

        #region 虚方法和命令实现

        /// <summary>
        /// 卸载设备列表视图时调用，子类可重写。
        /// </summary>
        public override void OnUnLoad()
        {
        }

        /// <summary>
        /// 切换工作模式后重新加载设备列表时调用，子类可重写以执行刷新、恢复等逻辑。
        /// </summary>
        public virtual void LoadForWorkModelSwitch()
        {
        }

        /// <summary>
        /// 切换工作模式时取消待处理的初始化，并异步写入待持久化的设备。
        /// </summary>
        public virtual void UnloadForWorkModelSwitch()
        {
            // Pending initialisation is cancelled first; the flush is then started and discarded,
            // so this method returns without waiting for persistence.
            _deviceListService.CancelPendingInit();

            // 异步写入待持久化的设备，不阻塞当前卸载流程
            _ = FlushPendingDevicePersistOnUnloadAsync();
        }

        /// <summary>
        /// 卸载后异步写入已缓存的设备，不阻塞 UI。
        /// </summary>
        private static readonly TimeSpan PendingDevicePersistFlushTimeout = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Waits up to PendingDevicePersistFlushTimeout for the service flush;
        /// ConfigureAwait(false) lets the continuation run off the UI thread, and any exception is
        /// logged here because nothing awaits the discarded task.
        /// </summary>
        private async Task FlushPendingDevicePersistOnUnloadAsync()
        {
            try
            {
                await _deviceListService.FlushPendingDevicePersistAsync(PendingDevicePersistFlushTimeout).ConfigureAwait(false);
            }
            catch (Exception flushEx)
            {
                NLogHelper.LogError(LogModuleType.MessageCenter, "AbsDeviceListViewModel.OnUnLoad flush pending device persist exception", flushEx);
            }
        }

        /// <summary>
        /// 添加分组处理
        /// </summary>
        protected abstract void OnAddGroup();

        /// <summary>
        /// 添加子组处理
        /// </summary>
        /// <param name="group">父组</param>
        protected abstract void OnAddSubGroup(TreeGroupItemModel group);

        /// <summary>
        /// 检查分组名称是否重复
        /// </summary>
        /// <param name="deviceGroup">分组</param>
        /// <returns>是否存在重复名称</returns>
        protected abstract bool OnCheckGroupNameExists(TreeItemModel deviceGroup);

        /// <summary>
        /// 创建设备右键上下文菜单
        /// </summary>
        /// <param name="itemModel">树形设备项</param>
        protected abstract void CreateDeviceContextMenu(TreeDeviceItemModel itemModel);

        /// <summary>
        /// 添加设备操作处理
        /// </summary>
        protected abstract void OnAddDeviceAction();
        #endregion

        #region 分组管理方法

        /// <summary>
        /// 添加分组（公共方法，供视图调用）
        /// </summary>
        public void AddGroup()
        {
            // Clears the search text through the setter, which schedules a debounced refresh
            // without a text filter when the text actually changes, before the subclass adds the
            // group.
            SearchText = "";
            OnAddGroup();
        }

        /// <summary>
        /// 添加子组处理
        /// </summary>
        private void OnAddSubGroupCommand(object obj)
        {
            // A parameter that is not a group is ignored without logging.
            if (obj is TreeGroupItemModel group)
            {
                SearchText = "";
                NLogHelper.LogInfo("添加子组");
                OnAddSubGroup(group);
            }
        }

        /// <summary>
        /// 解散分组
        /// </summary>
        private void OnUninstallGroupCommand(object obj)
        {
            NLogHelper.LogInfo("开始解散组");
            // The dialog is shown with Show, so this method returns at once; the type check and
            // the dissolve happen only inside the confirm callback.
            var dialog = new DialogWindow(true);
            DialogBoxViewModel dialogVm = (DialogBoxViewModel)dialog.DataContext;
            dialogVm.SetDialogType(DialogType.WarningPrompt, "");
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_DissolveGroup");
            dialogVm.ContentTip = ResourceDictionaryManager.GetResource("Device_DissolveGroupInfo");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Confirm");
            dialogVm.ConfirmCallback = () =>
            {
                NLogHelper.LogInfo("解散组");
                if (obj is TreeGroupItemModel group)
                {
                    OnUninstallGroup(group);
                }
            };
            dialog.Show();
        }

        protected void OnUninstallGroup(TreeGroupItemModel group)
        {
            // Level above 1 is tracked as a subgroup deletion; levels 0 and 1 are tracked as a
            // top-level group deletion, e.g. Level 2 gives DeleteSubgroup and Level 1 gives
            // DeleteScreenGroup.
            ScreenGroupOperationType deleteOp = group.Level > 1 ? ScreenGroupOperationType.DeleteSubgroup : ScreenGroupOperationType.DeleteScreenGroup;
            // The name is read before the removal so the tracking callback still has it after the
            // group has left the tree.
            string groupName = group.Name;
            // The callback assigns the returned tree straight to TreeViewItems and recomputes the
            // counts; it neither refilters nor updates _searchTreeViewItems.
            _deviceListService.RemoveDeviceGroupModel(group.Id, (res) =>
            {
                TrackingPointManager.Instance.TryTrackScreenGroup(deleteOp, () => TrackingPointBuilder.BuildScreenGroupProperties(deleteOp, groupName));
                TreeViewItems = res;
                var stats = CalculateDeviceStats(res);
                AllCount = stats.AllDevice;
                OnlineLoggedCount = stats.OnlineLoggedDevice;
                OnlineNotLoggedCount = stats.OnlineNotLoggedDevice;
                OfflineCount = stats.AllOffline;
            });
        }
        /// <summary>
        /// 添加分组到指定组
        /// </summary>
        /// <param name="group">目标组</param>
        /// <param name="name">分组名称</param>
        /// <param name="groupType">分组类型</param>
        protected void AddGroup(TreeGroupItemModel group, string name, GroupType groupType = GroupType.Device)
        {
            // The group argument is the parent; a parent with Level above 0 makes the new group a
            // subgroup, e.g. adding under a level-1 group tracks CreateSubgroup and adding under
            // the level-0 root tracks CreateScreenGroup.
            bool isSubGroup = group.Level > 0;
            ScreenGroupOperationType createOp = isSubGroup ? ScreenGroupOperationType.CreateSubgroup : ScreenGroupOperationType.CreateScreenGroup;
            _deviceListService.AddDeviceGroupModel(group, name, groupType, (res) =>
            {
                // Finds the new group in the returned tree by parent Id and name; with duplicate
                // sibling names the first match in depth-first order wins, and a null result skips
                // both tracking and edit mode.
                TreeGroupItemModel addGroup = FindGroupByName(res, group.Id, name);
                if (addGroup != null)
                {
                    TreeGroupItemModel targetGroup = addGroup;
                    TrackingPointManager.Instance.TryTrackScreenGroup(createOp, () => TrackingPointBuilder.BuildScreenGroupProperties(createOp, name));
                    // Editing is cleared across the current tree before the new group from the
                    // returned tree enters edit mode, so only the new group shows its rename
                    // state.
                    SetIsEditingRecursive(TreeViewItems, false);
                    SetEditingMode(targetGroup, true);
                }

                // Rebinding and count updates are marshalled to the UI dispatcher, while the
                // editing flags above are set directly inside the service callback.
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    TreeViewItems = res;
                    // When _searchTreeViewItems is not null, this call binds TreeViewItems to that
                    // tree again, replacing the res assigned just before.
                    UpdateTreeViewItemsToView();
                    var stats = CalculateDeviceStats(res);
                    AllCount = stats.AllDevice;
                    OnlineLoggedCount = stats.OnlineLoggedDevice;
                    OnlineNotLoggedCount = stats.OnlineNotLoggedDevice;
                    OfflineCount = stats.AllOffline;

                });
            });
        }

        /// <summary>
        /// 在树中查找指定名称的TreeGroupItemModel
        /// </summary>

        protected TreeGroupItemModel FindGroupByName(TreeItemModel root, string pid, string groupName)
        {
            // Depth-first search that needs both name and parent Id to match, so same-named groups
            // under different parents are told apart; every node visited must have a non-null
            // Children collection.
            if (root is TreeGroupItemModel group && group.Name == groupName && group.Pid == pid)
            {
                return group;
            }
            foreach (var child in root.Children)
            {
                var found = FindGroupByName(child, pid, groupName);
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// 设置组编辑模式
        /// </summary>
        /// <param name="group">目标组</param>
        /// <param name="isEditing">是否进入编辑模式</param>
        public void SetEditingMode(TreeGroupItemModel group, bool isEditing)
        {
            group.IsEditing = isEditing;

            // 退出编辑时清除焦点，防止 TextBox 引用残留
            if (!isEditing)
            {
                // Focus is cleared at Input priority on the UI dispatcher, and only if a TextBox
                // still holds keyboard focus at that moment.
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    if (Keyboard.FocusedElement is TextBox)
                    {
                        Keyboard.ClearFocus();
                    }
                }, priority: DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// 检查名称是否重复
        /// </summary>
        /// <param name="deviceGroup">分组</param>
        /// <returns>是否重复</returns>
        public bool CheckGroupNameExists(TreeItemModel deviceGroup)
        {
            // The subclass decides what counts as a duplicate name.
            return OnCheckGroupNameExists(deviceGroup);
        }
        #endregion

        #region 点击事件处理

        /// <summary>
        /// 左键点击处理
        /// </summary>
        /// <param name="parameter">参数</param>
        internal void LeftClick(object parameter, bool focusUpdate = false)
        {
            // Any left click ends group renaming across the whole tree before the selection is
            // handled.
            SetIsEditingRecursive(TreeViewItems, false);
            if (parameter is TreeItemModel clickedItem)
            {
                NLogHelper.LogInfo($"触发选中{clickedItem.Id}");
                // A click on the item that is already selected is ignored unless focusUpdate is
                // true; HandleClickWithModifiers passes true when leaving multi-select, so the
                // single device is published again.
                if (SelectedTreeItemModel == clickedItem && !focusUpdate)
                {
                    return;
                }
                OnItemSelected(clickedItem);
                return;
            }
            // Any parameter that is not a TreeItemModel, including null, counts as a click on
            // blank space and clears the selection through OnItemSelected(null).
            NLogHelper.LogInfo($"触发选中事件【空白】");
            OnItemSelected(null);
        }

        /// <summary>
        /// 处理项选择
        /// 开发模式下将选中项 Id 保存到本地（EvtavoSharePreference.json["TreeItemModelSelected"]），用于下次恢复选中。
        /// </summary>
        /// <param name="item">项模型</param>
        protected void OnItemSelected(TreeItemModel item)
        {
            // These statics are shared by every instance; CalculateDeviceStats compares the stored
            // status with the tree on each count pass to notice a change in the selected device's
            // state.
            _selectedDevice = item;
            _selectedDeviceStatue = item?.Status;
            NLogHelper.LogDebug("选中的设备:" + item?.Name + "选中的设备状态:" + item?.Status);

            // 第0步：同步多选集合，确保「单击选中」与多选状态一致（单台设备也与多选模式完全一致）
            if (item is TreeDeviceItemModel deviceItem)
            {
                // Resynchronises only when the set is not exactly this one device, so reselecting
                // the sole selected device leaves the collection untouched.
                if (SelectedDevices.Count != 1 || !_selectedDevicesSet.Contains(deviceItem))
                {
                    SyncSingleSelectionToMultiSelection(deviceItem);
                }
            }
            else
            {
                // A group or null empties the device set, and that item becomes the anchor for
                // later Shift and Ctrl clicks.
                ClearMultiSelectionInternal();
                _lastClickedItem = item;
            }

            // 第1步：更新 UiDeviceSelectedViewModel 内部状态
            OnSelectDeviceTreeItem(item, true);

            // 第2步：通知主页画面 VM 更新显示（设备项带单台设备，其他项带空列表）
            IReadOnlyList<TreeDeviceItemModel> raisedDevices = item is TreeDeviceItemModel raisedDevice
                ? new[] { raisedDevice }
                : Array.Empty<TreeDeviceItemModel>();
            // The strongly typed event fires at once and synchronously, while the message bus
            // publish below waits for the debounce window.
            RaiseMainPageSelectionChanged(item, raisedDevices);

            // "-" stands for a non-device item in the timing logs.
            string debounceSn = item is TreeDeviceItemModel snDevice ? snDevice.SN : "-";
            NLogHelper.LogInfo(LogModuleType.MessageCenter, $"[PerfTiming] SelectDeviceTreeItem debounce request sn={debounceSn} itemId={item?.Id ?? "null"} (ActionDebouncer 50ms 窗口内合并后续 publishAction)");

            {
                // 第3步：防抖后发布选中消息；多选时发布全部选中设备
                long requestVersion = Volatile.Read(ref _selectDevicePublishVersion);

                // The version is read before scheduling; any
                // PublishMultiSelectDeviceTreeItemMessage in between increments it. Example:
                // select A (version 5 captured), Ctrl-click B within 50 ms, and the batch publish
                // bumps the version to 6 and clears the debouncer; if A's action still runs, 5
                // differs from 6, so it only signals completion.
                _selectDeviceMessageDebouncer.Debounce((param, callback) =>
                {
                    // 相邻选设备串行执行：快速互相切换时只处理最后一态，避免「连续点两个设备不同步」
                    // 若 publishAction 执行时已有新的选中状态，则跳过发送当前旧态（因为新的选中会在下一个 debounce 窗口内发出）
                    if (requestVersion != Volatile.Read(ref _selectDevicePublishVersion))
                    {
                        NLogHelper.LogInfo(LogModuleType.DeviceSelectRace, $"[SelectDeviceRace] debounce->single skipped stale version={requestVersion}");
                        callback?.Invoke();
                        return;
                    }

                    // If the set grew to two or more devices within the window, the whole set is
                    // published instead of the single item.
                    if (SelectedDevices.Count >= 2)
                    {
                        NLogHelper.LogInfo(LogModuleType.MessageCenter, $"[PerfTiming] SelectDeviceTreeItem debounce publishAction multi count={SelectedDevices.Count}");
                        NLogHelper.LogInfo(LogModuleType.DeviceSelectRace, $"[SelectDeviceRace] debounce->batch count={SelectedDevices.Count}");
                        PublishMultiSelectDeviceTreeItemMessage();
                    }
                    else
                    {
                        // param is the item passed to Debounce; for a non-device item the SN falls
                        // back to the value logged when the request was made.
                        var nextSn = (param as TreeItemModel) is TreeDeviceItemModel dt ? dt.SN : debounceSn;
                        NLogHelper.LogInfo(LogModuleType.MessageCenter, $"[PerfTiming] SelectDeviceTreeItem debounce publishAction begin sn={nextSn} itemId={(param as TreeItemModel)?.Id ?? "null"}");
                        // A one-element list is published even for a null item, so subscribers get
                        // a list holding null here, whereas PublishMainPageDeviceSelectionCleared
                        // publishes a null payload.
                        var data = new List<TreeItemModel> { param as TreeItemModel };
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", data), DispatcherPriority.ContextIdle);
                        // In Dev mode the selected Id, or an empty string when cleared, is saved;
                        // RunPendingTreeRefreshOnUiThread reads it back to restore the selection.
                        if (CommonAppConfig.AppCurrentWorkModel == AppWorkModel.Dev)
                        {
                            SharePreference.GetInstance().SetValue("TreeItemModelSelected", item?.Id ?? "");
                        }
                    }


                    // The completion callback runs on both the publish path and the stale-version
                    // path.
                    callback?.Invoke();
                }, item);
            }
        }

        /// <summary>
        /// 向主页画面 VM（MainPageViewModel）报告设备选中状态变化。
        /// </summary>
        /// <param name="selectedItem">主选中树项，可为 null 表示清空</param>
        /// <param name="selectedDevices">全部选中设备</param>
        private void RaiseMainPageSelectionChanged(
            TreeItemModel selectedItem,
            IReadOnlyList<TreeDeviceItemModel> selectedDevices)
        {
            // Raised synchronously on the caller's thread with this view model as sender.
            MainPageSelectionChanged?.Invoke(
                this,
                new DeviceSelectionChangedEventArgs(selectedItem, selectedDevices));
        }

        /// <summary>
        /// 发布空选通知：仅清空预览区、不选中设备。
        /// 供「全部离线/无设备」等需要通知预览区清空的场景调用（FirstSelectOnlineDevice 找不到设备时等）
        /// </summary>
        private void PublishMainPageDeviceSelectionCleared()
        {
            // 主页画面通知走强类型事件（null 表示清空）
            RaiseMainPageSelectionChanged(null, Array.Empty<TreeDeviceItemModel>());
            // 发布空选中消息，保持预览区逻辑一致
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                // The null payload is published on the UI dispatcher, after the event above has
                // already reached its handlers.
                MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", null));
            });
        }

        private void RaiseMainPageSelectionChangedFromSelectedDevices()
        {
            // The event carries a copy of the current set and no primary item, even when the set
            // holds exactly one device.
            RaiseMainPageSelectionChanged(null, SelectedDevices.ToList());
        }

        /// <summary>
        /// 发布多选设备列表到预览区。
        /// 直接发送 SelectedDevices.ToList() 作为参数
        /// </summary>
        private void PublishMultiSelectDeviceTreeItemMessage()
        {
            var count = SelectedDevices.Count;
            // The count check only gates the debug log; the publish below happens for any count,
            // including zero or one.
            if (count >= 2)
            {
                NLogHelper.LogDebug(LogModuleType.DeviceSelectRace, $"[SelectDeviceRace] batch count={count}");
            }

            // 立即推进版本号，取消任何已排队的「单发」延后消息，确保先发批量
            var publishVersion = Interlocked.Increment(ref _selectDevicePublishVersion);
            NLogHelper.LogInfo(LogModuleType.DeviceSelectRace, $"[SelectDeviceRace] cancel stale single version={publishVersion}");
            // Clearing the debouncer drops a single publish that is still queued, and the version
            // bump makes one that still runs later skip itself.
            _selectDeviceMessageDebouncer.Clear();
            // Publishes a copy of the set at ContextIdle priority; callers such as
            // RemoveDeviceFromSelection can reach here with one device or none left.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", SelectedDevices.ToList()), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// 内部方法：将单选状态同步为多选集合（确保「单击选中」与多选模式完全一致）
        /// </summary>
        /// <param name="device">被单击选中的设备</param>
        private void SyncSingleSelectionToMultiSelection(TreeDeviceItemModel device)
        {
            try
            {
                // The previous selection is cleared first, so the clicked device ends up as the
                // only member.
                ClearMultiSelectionInternal();
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
                // The clicked device becomes the anchor for later Shift and Ctrl clicks.
                _lastClickedItem = device;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level, so the set may stay in whatever state
                // the clear left it.
                NLogHelper.LogDebug($"SyncSingleSelectionToMultiSelection: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归设置编辑状态
        /// </summary>
        protected void SetIsEditingRecursive(TreeItemModel item, bool isEditing)
        {
            if (item is TreeGroupItemModel group)
            {
                group.IsEditing = isEditing;
            }
            // Every node visited must have a non-null Children collection.
            foreach (var child in item.Children)
            {
                SetIsEditingRecursive(child, isEditing);
            }
        }
        /// <summary>
        /// 右键点击处理
        /// </summary>
        /// <param name="obj">参数</param>
        internal void RightClick(object obj)
        {
            // A right click only builds a menu; it never changes the selection.
            if (obj is TreeDeviceItemModel itemModel)
            {
                // 多选模式下，右键点击多选中的任意设备时显示批量操作菜单
                if (IsMultiSelectMode && SelectedDeviceCount > 1)
                {
                    // With more than one device selected, the batch menu appears even when the
                    // clicked device is outside the selection.
                    CreateBatchContextMenu();
                }
                else
                {
                    // The subclass builds the single-device menu.
                    CreateDeviceContextMenu(itemModel);
                }
            }
            else if (obj is TreeGroupItemModel group)
            {
                CreateGroupContextMenu(group);
            }
        }

        /// <summary>
        /// 创建分组右键菜单：添加子组 / 重命名 / 解散分组
        /// </summary>
        /// <param name="group">分组</param>
        protected void CreateGroupContextMenu(TreeGroupItemModel group)
        {
            // Each menu item carries the group as CommandParameter, which the three group command
            // handlers check by type.
            ContextMenu groupItems = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
            groupItems.BorderBrush = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");
            // The first item is given no icon key.
            groupItems.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_AddSubGroup"), AddSubGroupCommand, group, null, "TextColor1"));
            groupItems.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_Rename"), RenameCommand, group, "RightItemEditDrawingImage", "TextColor1"));
            groupItems.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_UninstallGroup"), UninstallGroupCommand, group, "RightItemDeleteDrawingImage", "TextColor1"));
            DeviceContextItems = groupItems;
        }

        /// <summary>
        /// 设备删除命令处理
        /// </summary>
        /// <param name="device">设备</param>
        private void OnDeviceDeleteCommand(TreeDeviceItemModel device)
        {
            // confirm is the dialog's extra checkbox state: in both branches the device is tracked
            // as a successful delete and removed by SN, and when it is true all offline devices in
            // the whole tree are removed as well.
            OnShowDeleteDeviceDialog(false, (bool confirm) =>
            {
                var deviceModel = device.DeviceModel;

                if (confirm)
                {
                    TrackTerminalControlResult(TerminalControlOperationType.DeviceDelete, ControlPageName.DeviceManagement, deviceModel, true);
                    DeviceListService.Instance.RemoveDeviceModelBySn(device);
                    DeviceListService.Instance.RemoveOfflineDevicesInGroup(DeviceListService.Instance.DeviceTreeModel);
                }
                else
                {
                    TrackTerminalControlResult(TerminalControlOperationType.DeviceDelete, ControlPageName.DeviceManagement, deviceModel, true);
                    DeviceListService.Instance.RemoveDeviceModelBySn(device);
                }
                // Refreshes first so the counts are current before a replacement selection is
                // chosen.
                UpdateTreeViewItemsToView();
                if (device.SN == SelectedTreeItemModel?.SN)
                {
                    // FirstSelectOnlineDevice returns false when no device is LoginOk; then the
                    // selection is cleared and both the event and the null message go out.
                    if (!FirstSelectOnlineDevice())
                    {
                        OnItemSelected(null);
                        PublishMainPageDeviceSelectionCleared();
                    }
                }
            });
        }

        private void OnShowDeleteDeviceDialog(bool isBatchDelete, Action<bool> onConfirm)
        {
            // Shared by single and batch delete; the callback runs only on confirm and receives
            // the checkbox state.
            var dialog = new DialogWindow(true);
            DialogBoxViewModel dialogVm = (DialogBoxViewModel)dialog.DataContext;
            dialogVm.SetDialogType(DialogType.WarningPrompt, "");
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_RightItemDeleteTipTitle");
            // 删除确认提示文案（与「操作控制」批量删除保持一致）
            dialogVm.ContentTip = isBatchDelete
                ? ResourceDictionaryManager.GetResource("Device_BatchDeleteTip")
                : ResourceDictionaryManager.GetResource("Device_RightItemDeleteTipContent");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemDeleteButton");
            // The extra checkbox is shown only for a single delete.
            dialogVm.IsShowMuti = !isBatchDelete;
            dialogVm.ConfirmCallback = () =>
            {
                onConfirm.Invoke(dialogVm.IsCheckMuti);
            };
            dialog.Show();
        }

        #region 批量操作菜单

        /// <summary>
        /// 创建多选批量操作右键菜单（设备管理）
        /// 包含：修改密码 / 退出登录 / 删除
        /// </summary>
        protected virtual void CreateBatchContextMenu()
        {
            // Items get a null CommandParameter because the handlers read the selection snapshot;
            // the ?? fallbacks apply only when the resource lookup returns null.
            ContextMenu helpItems = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
            helpItems.BorderBrush = GetResourceObj<Brush>("DefaultBorderBrush");
            // 修改密码
            TopMenuItem changePwdMenu = CreateTopMenuItem(GetResource("Text_Device_ChangePassword") ?? "修改密码", BatchChangePasswordCommand, null, "RightItemChangePwdDrawingImage", "TextColor1");
            helpItems.Items.Add(changePwdMenu);

            // 退出登录
            TopMenuItem logoutMenu = CreateTopMenuItem(GetResource("Device_RightItemLoginOut") ?? "退出登录", BatchLogoutCommand, null, "RightItemLoginOutDrawingImage", "TextColor1");
            helpItems.Items.Add(logoutMenu);
            Separator separator = new Separator
            {
                Margin = new Thickness(-30, 4, 0, 4),
                Background = GetResourceObj<Brush>("DefaultBorderBrush")
            };
            // The separator sets the delete item apart from the password and logout items.
            helpItems.Items.Add(separator);

            {
                // 删除
                TopMenuItem deleteMenu = CreateTopMenuItem(GetResource("Device_RightItemDelete") ?? "删除", BatchDeleteOfflineCommand, null, "RightItemDeleteDrawingImage", "TextColor1");
                helpItems.Items.Add(deleteMenu);
            }

            DeviceContextItems = helpItems;
        }

        /// <summary>
        /// 修改密码（支持多选批量）
        /// 至少有一台在线已登录设备时，交由 OnBatchChangePasswordImpl 弹出修改密码对话框
        /// </summary>
        protected virtual void OnBatchChangePassword(object obj)
        {
            // A snapshot is used so later selection changes cannot alter the list being processed.
            var selectedDevices = GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量修改密码：没有选中的设备");
                return;
            }

            // At least one LoginOk device is required, but the password dialog then receives the
            // whole selection, not only the logged-in devices.
            var _loginedDevices = selectedDevices.Where(d => d.DeviceModel?.Status == DeviceStatus.LoginOk).ToList();
            if (_loginedDevices.Count == 0)
            {
                ResultBox.Instance.ShowResult(GetResource("Device_BatchNotHasLogined"), ResultType.Warning, 3, null);
                return;
            }

            NLogHelper.LogInfo($"批量修改密码：选中 {selectedDevices.Count} 个设备，其中 {_loginedDevices.Count} 个在线已登录");

            OnBatchChangePasswordImpl(selectedDevices);
        }

        /// <summary>
        /// 修改密码实现：弹出 ChangePasswordView 对话框，通过回调将结果传回，统一显示逻辑
        /// </summary>
        /// <param name="devices">设备列表</param>
        protected virtual void OnBatchChangePasswordImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            // When onResultsReceived is supplied, the caller gets the results and the default
            // result popup is suppressed; with null, ShowBatchOperationResults shows them.
            if (devices == null || devices.Count == 0)
            {
                NLogHelper.LogDebug("OnBatchChangePasswordImpl: 无设备待处理");
                return;
            }

            // ShowDialog blocks until the dialog closes, so the debug log below runs only
            // afterwards.
            new ChangePasswordView(devices.Select(d => d.DeviceModel).ToList(), (results) =>
            {
                onResultsReceived?.Invoke(results);
                if (onResultsReceived == null) ShowBatchOperationResults(results, "Device_ChangePwdSuccess", "Device_ChangePwdFailed");
            }).ShowDialog();
            NLogHelper.LogDebug($"OnBatchChangePasswordImpl: 已打开修改密码弹框，{devices.Count} 个设备");
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        protected virtual void OnBatchLogout(object obj)
        {
            var selectedDevices = GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量退出登录：没有选中的设备");
                return;
            }

            // This pre-check only decides whether the confirm dialog opens at all.
            var _loginedDevices = selectedDevices.Where(d => d.DeviceModel?.Status == DeviceStatus.LoginOk).ToList();
            if (_loginedDevices.Count == 0)
            {
                ResultBox.Instance.ShowResult(GetResource("Device_BatchNotHasLogined"), ResultType.Warning, 3, null);
                return;
            }
            var dialog = new DialogWindow(true);
            DialogBoxViewModel dialogVm = (DialogBoxViewModel)dialog.DataContext;
            dialogVm.SetDialogType(DialogType.WarningPrompt, "");
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutTipTitle");
            dialogVm.ContentTip = ResourceDictionaryManager.GetResource("Device_BatchLogoutTip");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutButton");
            dialogVm.ConfirmCallback = () =>
            {
                // The LoginOk filter is repeated at confirm time, so devices whose status changed
                // while the dialog was open are judged by their current state.
                var logoutDevices = selectedDevices.Where(d => d.DeviceModel?.Status == DeviceStatus.LoginOk).ToList();
                NLogHelper.LogInfo($"批量退出登录：选中 {selectedDevices.Count} 个设备，其中 {logoutDevices.Count} 个在线已登录");
                OnBatchLogoutImpl(logoutDevices);
            };
            dialog.Show();
        }

        /// <summary>
        /// 退出登录实现：对所有选中设备执行登出
        /// </summary>
        /// <param name="devices">选中的设备列表</param>
        protected virtual void OnBatchLogoutImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            // Runs synchronously on the calling thread with the device models; the results are
            // matched back to devices by Sn below.
            var results = DeviceListService.Instance.BatchLogout(devices.Select(d => d.DeviceModel).ToList());

            foreach (var result in results)
            {
                // If no selected device has the result's Sn, deviceModel is null and
                // TrackTerminalControlResult returns without tracking.
                var deviceModel = devices.FirstOrDefault(d => d.DeviceModel?.Sn == result.Sn)?.DeviceModel;
                // More than one device is tracked under the OperatorControl page, and a single
                // device under DeviceManagement.
                TrackTerminalControlResult(TerminalControlOperationType.UserLogout, devices.Count > 1 ? ControlPageName.OperatorControl : ControlPageName.DeviceManagement, deviceModel, result.Success, reason: result.FailReason ?? string.Empty);
            }

            onResultsReceived?.Invoke(results);
            if (onResultsReceived == null) ShowBatchOperationResults(results, "Device_logoutSuccess", "Device_logoutFailed");

            NLogHelper.LogDebug($"OnBatchLogoutImpl: {devices.Count} 个设备，成功 {results.Count(r => r.Success)} 个");
        }

        /// <summary>
        /// 批量删除离线设备
        /// </summary>
        protected virtual void OnBatchDeleteOffline(object obj)
        {
            var selectedDevices = GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量删除离线设备：没有选中的设备");
                return;
            }

            OnShowDeleteDeviceDialog(true, (bool confirm) =>
            {
                // Only LoginOut devices are passed on, judged at confirm time, so a selection with
                // no offline device calls the implementation with an empty list.
                var _offlineDevices = selectedDevices.Where(d => d.DeviceModel?.Status == DeviceStatus.LoginOut).ToList();
                NLogHelper.LogInfo($"批量删除离线设备：选中 {selectedDevices.Count} 个设备，其中 {_offlineDevices.Count} 个离线");
                OnBatchDeleteOfflineImpl(_offlineDevices);
            });
        }

        /// <summary>
        /// 删除离线设备实现
        /// </summary>
        /// <param name="devices">设备列表</param>
        protected virtual void OnBatchDeleteOfflineImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            // Runs synchronously; the refresh below then recomputes AllCount, which decides how
            // the selection is replaced.
            var results = DeviceListService.Instance.BatchRemoveOfflineDevices(devices);
            onResultsReceived?.Invoke(results);
            if (onResultsReceived == null) ShowBatchOperationResults(results, "Common_DeleteSuccess", "Common_DeleteFailed");
            NLogHelper.LogDebug($"OnBatchDeleteOfflineImpl: {devices.Count} 个设备，成功 {results.Count(r => r.Success)} 个");

            // 删除后强制从树中重新加载最新数据，确保 UI 立即反映删除结果
            UpdateTreeViewItemsToView();

            // 检查已删除设备是否还有未被删除的（离线设备可能删除失败）
            if (AllCount == 0)
            {
                // AllCount is the fresh total from the refresh above; zero means the tree has no
                // devices left, so the selection is cleared and subscribers are told.
                OnItemSelected(null);
                PublishMainPageDeviceSelectionCleared();
            }
            else
            {
                // 有未删除的设备，优先选中在线设备，都选中不到则选中第一个设备
                var firstActive = GetSelectedDevicesSnapshot().Where(d => DeviceListService.Instance.QueryTreeDevice(x => x.SN == d.SN).Any()).FirstOrDefault(x => x.Status != DeviceStatus.LoginOut);
                // firstActive is the first device in the current selection that the tree still
                // holds (looked up by SN) and whose status is not LoginOut; with none, the first
                // LoginOk device in the tree is tried, and otherwise the selection is cleared.
                if (firstActive == null)
                {
                    if (!FirstSelectOnlineDevice())
                    {
                        OnItemSelected(null);
                        // 无可选设备：通知预览区清空
                        PublishMainPageDeviceSelectionCleared();
                    }
                }
                else
                {
                    OnItemSelected(firstActive);
                }
            }
        }

        /// <summary>
        /// 展示批量操作结果浮窗（Popup 形式），失败时支持可点击的失败详情弹窗
        /// </summary>
        /// <param name="results">操作结果列表</param>
        /// <param name="successMsgKey">成功时的消息资源 key（显示在浮窗）</param>
        /// <param name="failMsgKey">失败时的消息资源 key（显示在浮窗）</param>
        protected virtual void ShowBatchOperationResults(List<DeviceOperationResult> results, string successMsgKey, string failMsgKey)
        {
            // Null or empty results show nothing.
            if (results == null || results.Count == 0) { return; }
            // Example: 5 results with 3 successes give failedCount 2, so the failure popup opens
            // and its detail window lists those 2 devices; 5 successes give the success popup.
            int successCount = results.Count(r => r.Success);
            int failedCount = results.Count - successCount;

            // 全部成功：显示成功浮窗
            if (failedCount == 0)
            {
                // A blank success key suppresses the success popup entirely, while a blank failure
                // key still shows the failure popup with an empty message.
                if (!string.IsNullOrWhiteSpace(successMsgKey))
                {
                    string successMsg = ResourceDictionaryManager.GetResource(successMsgKey);
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, successMsg, null, 3);
                }
                return;
            }

            // 部分失败或全部失败：展示浮窗
            string message = "";
            if (!string.IsNullOrWhiteSpace(failMsgKey))
            {
                message = ResourceDictionaryManager.GetResource(failMsgKey);
            }
            // Each detail row uses DeviceName, falling back to Sn and then an empty string;
            // FailReason is treated as a resource key and becomes empty when absent.
            var failedResults = results.Where(r => !r.Success).ToList();

            // 构建失败详情列表
            ObservableCollection<DeviceOperation> details = new ObservableCollection<DeviceOperation>(failedResults.Select(r => new DeviceOperation
            {
                DeviceName = r.DeviceName ?? r.Sn ?? "",
                FailureReason = (r.FailReason != null ? ResourceDictionaryManager.GetResource(r.FailReason) : null) ?? "",
            }));

            // 点击查看详情的动作
            string detailTitle = ResourceDictionaryManager.GetResource("Control_SetFailedReason");
            // The detail window opens only when the popup is clicked; failedCount is above zero
            // here, so details holds at least one row.
            Action onClickAction = () =>
            {
                if (details.Count > 0)
                {
                    var detailWindow = new BatchOperationDetail(detailTitle ?? "", details);
                    detailWindow.Show();
                }
            };

            BatchOperationResultManager.Instance.ShowPopup(
                BatchOperationResultBox.OperationStatus.Failed, message, onClickAction, 5);
        }

        /// <summary>
        /// 获取选中设备的快照（线程安全地复制列表）
        /// </summary>
        protected List<TreeDeviceItemModel> GetSelectedDevicesSnapshot()
        {
            try
            {
                // ToList copies the current items; an exception while copying is logged and yields
                // an empty list, which callers treat as no selection.
                return SelectedDevices?.ToList() ?? new List<TreeDeviceItemModel>();
            }
            catch (Exception ex)
            {
                NLogHelper.LogDebug($"GetSelectedDevicesSnapshot 异常: {ex.Message}");
                return new List<TreeDeviceItemModel>();
            }
        }

        #endregion


        #endregion

        #region 设备统计和状态管理

        /// <summary>
        /// 计算设备统计信息
        /// </summary>
        /// <param name="treeItem">树项</param>
        /// <returns>统计结果</returns>
        protected static (int AllDevice, int OnlineLoggedDevice, int OnlineNotLoggedDevice, int AllOffline)
            CalculateDeviceStats(TreeItemModel treeItem)
        {
            // Counts device leaves under the node. A status other than LoginOut, LoginOk or
            // OnlineNotLogged counts only toward AllDevice. Example: leaves LoginOk,
            // OnlineNotLogged, LoginOut and one other status give (4, 1, 1, 1).
            if (treeItem == null)
                return (0, 0, 0, 0);

            int allDevice = 0, onlineLoggedDevice = 0, onlineNotLoggedDevice = 0, allOffline = 0;

            // Groups sum their children's tuples recursively; any node whose IsGroup is false
            // counts as one device.
            if (treeItem.IsGroup)
            {
                foreach (var child in treeItem.Children)
                {
                    var stats = CalculateDeviceStats(child);
                    allDevice += stats.AllDevice;
                    onlineLoggedDevice += stats.OnlineLoggedDevice;
                    onlineNotLoggedDevice += stats.OnlineNotLoggedDevice;
                    allOffline += stats.AllOffline;
                }
            }
            else
            {
                allDevice++;
                // Each flag is 1 or 0 for this leaf, so a leaf adds at most 1 to one status bucket
                // besides AllDevice.
                allOffline = treeItem.Status == DeviceStatus.LoginOut ? 1 : 0;
                onlineLoggedDevice = treeItem.Status == DeviceStatus.LoginOk ? 1 : 0;
                onlineNotLoggedDevice = treeItem.Status == DeviceStatus.OnlineNotLogged ? 1 : 0;

                // 检查选中设备状态变化
                if (treeItem is TreeDeviceItemModel device &&
                    _selectedDevice is TreeDeviceItemModel selectedDevice &&
                    device.DeviceModel.Sn == selectedDevice.DeviceModel.Sn &&
                    device.DeviceModel.Status != _selectedDeviceStatue)
                {
                    // Counting has a side effect: when the leaf has the same Sn as the static
                    // selected device and its model status differs from the stored one,
                    // "DeviceStateChanged" is published with a null sender and the stored status
                    // is updated, so the same change is not published again on the next pass.
                    NLogHelper.LogDebug($"{device.SN}选中的设备状态发生变化，更新设备状态{device.DeviceModel.Status}");
                    MessageCenter.Instance.Publish(null, new MessageEventArgs("DeviceStateChanged", treeItem));
                    _selectedDeviceStatue = device.DeviceModel.Status;
                }
            }

            return (allDevice, onlineLoggedDevice, onlineNotLoggedDevice, allOffline);
        }
        /// <summary>
        /// Gathers the Sn of each device whose model status is Online or LoginOk; null nodes,
        /// groups without children, non-device leaves, devices without a model and blank Sn values
        /// are skipped.
        /// </summary>
        private static void CollectOnlineDeviceSns(TreeItemModel treeItem, ICollection<string> dest)
        {
            if (treeItem == null) return;
            if (treeItem.IsGroup)
            {
                if (treeItem.Children == null) return;
                foreach (var child in treeItem.Children)
                    CollectOnlineDeviceSns(child, dest);
                return;
            }
            if (!(treeItem is TreeDeviceItemModel dev) || dev.DeviceModel == null) return;
            var status = dev.DeviceModel.Status;
            // Whether duplicates are kept depends on dest: a list keeps a repeated Sn, a HashSet
            // keeps one.
            if (status != DeviceStatus.Online && status != DeviceStatus.LoginOk) return;
            var sn = dev.DeviceModel.Sn;
            if (!string.IsNullOrWhiteSpace(sn)) dest.Add(sn);
        }
        #endregion

        #region 设备搜索和过滤

        /// <summary>
        /// 处理搜索结果
        /// </summary>
        /// <param name="res">搜索结果</param>
        protected void SearchDevicesHandle(TreeGroupItemModel res)
        {
            NLogHelper.LogDebug((LogModuleType.DeviceDiscover), "device discover handle");

            // A null tree or one without Children is ignored, so the last good tree stays in
            // place.
            if (res != null && res.Children != null)
            {
                _searchTreeViewItems = res;

                // The new tree is stored before the dirty flag is set, so the next refresh pass
                // sees it.
                Interlocked.Exchange(ref _treeRefreshDirty, 1);
                ScheduleTreeRefresh();
            }
        }

        private void ScheduleTreeRefresh()
        {
            // Only the caller that changes scheduled from 0 to 1 posts a pass; the rest return,
            // since the queued pass picks up the dirty flag. Example: three trees arriving before
            // the UI thread runs produce one dispatcher call that binds the third.
            if (Interlocked.CompareExchange(ref _isTreeRefreshScheduled, 1, 0) != 0)
            {
                return;
            }

            UiDispatcherProvider.Invoke(RunPendingTreeRefreshOnUiThread);
        }

        private void RunPendingTreeRefreshOnUiThread()
        {
            // Scheduled is reset first, so a tree that arrives during this pass can queue another
            // one.
            Interlocked.Exchange(ref _isTreeRefreshScheduled, 0);

            // Re-entry while a pass is running marks the tree dirty and reschedules instead of
            // running a second loop on top of the first.
            if (Interlocked.CompareExchange(ref _isTreeRefreshRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _treeRefreshDirty, 1);
                ScheduleTreeRefresh();
                return;
            }

            try
            {
                do
                {
                    // Dirty is cleared before refreshing, so a tree that arrives mid-pass sets it
                    // again and the loop condition runs one more pass.
                    Interlocked.Exchange(ref _treeRefreshDirty, 0);

                    NLogHelper.LogDebug(LogModuleType.MessageCenter, "[PerfTiming][DeviceDiscover] ui update begin");
                    UpdateTreeViewItemsToView();
                    NLogHelper.LogDebug(LogModuleType.MessageCenter, "[PerfTiming][DeviceDiscover] list refresh returned");

                    // 选中恢复在 UI 线程上执行
                    var itemId = SharePreference.GetInstance().GetValue("TreeItemModelSelected");
                    // Restore runs only when a saved Id exists, differs from the current selection
                    // and no earlier restore has succeeded; it searches _searchTreeViewItems,
                    // which TreeViewItems now refers to.
                    if (!string.IsNullOrEmpty(itemId) &&
                        (SelectedTreeItemModel == null || SelectedTreeItemModel.Id != itemId) &&
                        !IsSetDefaultSelectDevice)
                    {
                        NLogHelper.LogDebug(LogModuleType.MessageCenter, "[PerfTiming][DeviceDiscover] restore selected begin itemId=" + itemId);
                        IsSetDefaultSelectDevice = SelectedTreeViewItems(_searchTreeViewItems, itemId);
                        NLogHelper.LogDebug(LogModuleType.MessageCenter, $"[PerfTiming][DeviceDiscover] restore selected end itemId={itemId} found={IsSetDefaultSelectDevice}");
                    }

                    NLogHelper.LogDebug(LogModuleType.MessageCenter, "[PerfTiming][DeviceDiscover] ui update end");
                }
                while (Interlocked.CompareExchange(ref _treeRefreshDirty, 0, 1) == 1);
            }
            finally
            {
                // After the running flag is cleared, a dirty flag set between the last loop check
                // and this point queues a new pass, so that tree is still applied.
                Interlocked.Exchange(ref _isTreeRefreshRunning, 0);
                if (Volatile.Read(ref _treeRefreshDirty) == 1)
                {
                    ScheduleTreeRefresh();
                }
            }
        }

        /// <summary>
        /// 更新树视图项到视图
        /// </summary>
        protected void UpdateTreeViewItemsToView()
        {
            NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] begin");

            // 无特定条件显示全部
            if (_searchTreeViewItems != null)
            {
                // Example: empty text, All and _filterActive false skip filtering; text "cam"
                // filters and sets _filterActive; clearing the text filters once more to make
                // every node visible again and then resets _filterActive.
                bool hasFilterCondition = !string.IsNullOrEmpty(_searchText) || CurrentFilterType != DeviceFilterType.All;
                if (hasFilterCondition || _filterActive)
                {
                    NLogHelper.LogDebug((LogModuleType.MessageCenter), $"[PerfTiming][ListRefresh] filter begin filter={CurrentFilterType} hasSearchText={!string.IsNullOrEmpty(_searchText)} filterActive={_filterActive}");
                    FilterTreeViewItems(_searchTreeViewItems, CurrentFilterType, _searchText);
                    NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] filter end");
                    _filterActive = hasFilterCondition;
                }

                NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] bind begin");
                TreeViewItems = _searchTreeViewItems;
                // Only the root's direct children are checked, so a visible group counts even when
                // all its devices are hidden.
                HasTreeViewItems = TreeViewItems != null && TreeViewItems.Children.Any(x => x.IsVisible);
                IsSearching = false;
                NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] bind end");
            }

            NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] stats begin");
            // Counts come from TreeViewItems and ignore IsVisible, so hidden devices are still
            // counted; a null tree gives all zeros.
            var stats = CalculateDeviceStats(TreeViewItems);
            NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] stats end");
            AllCount = stats.AllDevice;
            OnlineLoggedCount = stats.OnlineLoggedDevice;
            OnlineNotLoggedCount = stats.OnlineNotLoggedDevice;
            OfflineCount = stats.AllOffline;

            NLogHelper.LogDebug((LogModuleType.MessageCenter), "[PerfTiming][ListRefresh] end");
        }

        public DeviceFilterType CurrentFilterType
        {
            get => _currentFilterType;
            set
            {
                // A filter change refreshes synchronously on the calling thread, without the
                // debounce that search text uses.
                if (SetProperty(ref _currentFilterType, value))
                {
                    UpdateTreeViewItemsToView();
                }
            }
        }

        /// <summary>
        /// 设备过滤类型枚举
        /// </summary>
        public enum DeviceFilterType
        {

            /// <summary>
            /// Members take the implicit values 0, 1 and 2; FilterTreeViewItems compares Offline
            /// with DeviceStatus by number, so Offline shows devices whose status has value 0.
            /// </summary>
            Offline,
            Other,
            All
        }
        /// <summary>
        /// 过滤树视图项
        /// </summary>
        /// <param name="item">项</param>
        /// <param name="deviceFilterType">设备类型</param>
        /// <param name="searchText">搜索文本</param>
        protected void FilterTreeViewItems(TreeGroupItemModel item, DeviceFilterType deviceFilterType = DeviceFilterType.All, string searchText = "")
        {
            if (item == null)
            {
                return;
            }

            foreach (var child in item.Children)
            {
                if (child.IsGroup)
                {
                    FilterTreeViewItems((TreeGroupItemModel)child, deviceFilterType, searchText);

                    // 根据搜索结果控制分组可见性
                    if (string.IsNullOrEmpty(searchText))
                    {
                        // With empty search text every group is shown whatever the status filter,
                        // even when all of its devices are hidden; groups are filtered before
                        // their own visibility is decided.
                        child.IsVisible = true;
                        continue;
                    }

                    // The variable is true when every child is hidden, and the group is hidden in
                    // that case; a group with no children gives true for All over an empty set, so
                    // it is hidden while a search is active.
                    bool hasVisibleChildren = ((TreeGroupItemModel)child).Children.All(c => c.IsVisible == false);
                    child.IsVisible = !hasVisibleChildren;
                }
                else
                {
                    // Case-insensitive substring match on Name, IpAddress or SN, so e.g. "192.168"
                    // matches by address and part of a serial matches by SN.
                    bool isNameMatch = string.IsNullOrEmpty(searchText) ||
                                     child.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                                     child.IpAddress.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                                     child.SN.Contains(searchText, StringComparison.OrdinalIgnoreCase);

                    // Other keeps every status except LoginOut, Offline uses the numeric
                    // comparison, and All keeps every device. Example: with Other, a LoginOut
                    // device is hidden even when its name matches.
                    bool isStateValid = deviceFilterType == DeviceFilterType.All ||
                                      deviceFilterType == DeviceFilterType.Other && child.Status != DeviceStatus.LoginOut ||
                                      deviceFilterType != DeviceFilterType.Other && (int)child.Status == (int)deviceFilterType;

                    child.IsVisible = isNameMatch && isStateValid;
                }
            }
        }
        #endregion

        #region 设备选中逻辑

        /// <summary>
        /// 选中树视图项
        /// </summary>
        /// <param name="item">项</param>
        /// <param name="id">搜索ID</param>
        /// <returns>是否找到并选中</returns>
        protected bool SelectedTreeViewItems(TreeGroupItemModel item, string id)
        {
            // Depth-first search that also matches group Ids; the first match is selected through
            // OnItemSelected and ends the search.
            if (item == null || item.Children == null || string.IsNullOrEmpty(id))
                return false;

            foreach (var child in item.Children)
            {
                if (child.Id == id)
                {
                    NLogHelper.LogDebug("找到选中的设备:" + child.Id);
                    OnItemSelected(child);
                    return true;
                }

                if (child.IsGroup && SelectedTreeViewItems((TreeGroupItemModel)child, id))
                    return true;
            }

            return false;
        }
        #endregion

        #region 私有辅助方法
        /// <summary>
        /// 创建顶层菜单项
        /// </summary>
        protected TopMenuItem CreateTopMenuItem(string header, ICommand command, object commandParameter,
            string iconSourceKey, string foregroundKey = null)
        {
            var menuItem = new TopMenuItem
            {
                Header = header,
                Command = command,
                CommandParameter = commandParameter,
                IconSource = ResourceDictionaryManager.GetResourceObj<ImageSource>(iconSourceKey),
                Style = ResourceDictionaryManager.GetResourceObj<Style>("ImgTextMenuItemStyle"),
                FontFamily = ResourceDictionaryManager.GetResourceObj<FontFamily>("RegularFamily"),
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Width = Double.NaN,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // Without a foreground key the item keeps the foreground from its style.
            if (foregroundKey != null)
            {
                menuItem.Foreground = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>(foregroundKey);
            }

            return menuItem;
        }

        /// <summary>
        /// 重写父类的选中项改变处理方法
        /// </summary>
        /// <param name="model">选中的项目</param>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // 当选中项发生变化时，更新设备日志的设备模型
            LogService.Instance.SetDeviceModel(model);
        }

        /// <summary>
        /// 订阅事件
        /// </summary>
        protected override void SubscribeEvent()
        {
        }

        /// <summary>
        /// 搜索设备
        /// </summary>
        /// <param name="searchText">搜索文本</param>
        public void SearchDevices(string searchText)
        {
            // Assigns the field directly, so no change notification or tracking occurs and the
            // refresh runs at once.
            _searchText = searchText;
            UpdateTreeViewItemsToView();
        }

        /// <summary>
        /// 添加设备操作
        /// </summary>
        public void AddDeviceAction()
        {
            OnAddDeviceAction();
        }


        /// <summary>
        /// SelectedItem is null when the event reports a multi-device set or a cleared selection;
        /// SelectedDevices is empty for a group or a cleared selection.
        /// </summary>
        public sealed class DeviceSelectionChangedEventArgs : EventArgs
        {
            public DeviceSelectionChangedEventArgs(
                TreeItemModel selectedItem,
                IReadOnlyList<TreeDeviceItemModel> selectedDevices)
            {
                SelectedItem = selectedItem;
                SelectedDevices = selectedDevices;
            }
            public TreeItemModel SelectedItem { get; }
            public IReadOnlyList<TreeDeviceItemModel> SelectedDevices { get; }
        }
        #endregion


        #region 重命名命令


        private void OnRenameCommand(object obj)
        {
            // 进入编辑模式
            if (obj is TreeGroupItemModel groupToRename)
            {
                // Every other group leaves edit mode first, so only this group is in rename state.
                SetIsEditingRecursive(TreeViewItems, false);
                SetEditingMode(groupToRename, true);
            }
        }

        /// <summary>
        /// 选中第一个在线设备：优先选择已登录设备，其次选择在线未登录设备
        /// </summary>
        protected bool FirstSelectOnlineDevice()
        {
            // The guard checks only the LoginOk count, so when no device is LoginOk the method
            // returns false without looking for OnlineNotLogged devices.
            if (OnlineLoggedCount <= 0) return false;
            // LoginOk devices are preferred across the whole tree before any OnlineNotLogged
            // device is considered.
            if (SelectFirstOnlineDevice(TreeViewItems, DeviceStatus.LoginOk)) return true;
            return SelectFirstOnlineDevice(TreeViewItems, DeviceStatus.OnlineNotLogged);
        }
        /// <summary>
        /// Depth-first in child order, testing the model status rather than the tree item status; a
        /// node with null Children returns false.
        /// </summary>
        private bool SelectFirstOnlineDevice(TreeItemModel treeItemModel, DeviceStatus deviceState = DeviceStatus.LoginOk)
        {
            if (treeItemModel.Children != null)
            {
                foreach (var item in treeItemModel.Children)
                {
                    if (item is TreeDeviceItemModel deviceModel)
                    {
                        if (deviceModel.DeviceModel.Status == deviceState)
                        {
                            OnItemSelected(item);
                            return true;
                        }
                    }
                    else if (item is TreeGroupItemModel group)
                    {
                        if (SelectFirstOnlineDevice(group, deviceState))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        #region 多选集合管理

        /// <summary>
        /// 主页画面 VM 广播设备选中事件。
        /// </summary>
        public event EventHandler<DeviceSelectionChangedEventArgs> MainPageSelectionChanged;

        /// <summary>
        /// 全选设备（命令实现）
        /// </summary>
        /// <param name="obj">参数（可选，此方法不使用）</param>
        private void OnSelectAllDevices(Object obj)
        {
            // 清除之前的选中状态
            // 选中设备树中所有可见设备
            try
            {
                // Selects visible devices in the whole tree; devices inside hidden groups are
                // skipped because the walk does not descend into them.
                _isBatchUpdating = true;
                ClearMultiSelectionInternal();
                SelectAllDevicesInGroup(TreeViewItems);
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            // The event and the batch publish run after the batch flag is cleared, even if nothing
            // was selected.
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 清除选中（命令实现）
        /// </summary>
        /// <param name="obj">参数（可选，此方法不使用）</param>
        private void OnClearSelection(Object obj)
        {
            // ClearMultiSelection raises the count notifications but publishes nothing and raises
            // no MainPageSelectionChanged.
            ClearMultiSelection();
            // 清除选中后，将 _lastClickedItem 也重置为 null，避免 Shift 范围选择的锚点失效
            _lastClickedItem = null;
        }

        /// <summary>
        /// 清除上一个分组的设备状态
        /// </summary>
        private void ClearDevicesInPreviousGroup()
        {
            // Nothing is remembered when no group was clicked last, so there is nothing to clear.
            if (_currentSelectedGroup == null)
            {
                return;
            }

            // 获取上一个分组的所有设备
            List<TreeDeviceItemModel> previousGroupDevices = GetAllDevicesInGroup(_currentSelectedGroup);
            
            // 将上一个分组的设备状态清除
            foreach (var device in previousGroupDevices)
            {
                // Only visible devices of that group are collected; removing one also clears
                // SelectedTreeItemModel when it is that device.
                RemoveDeviceFromMultiSelection(device);
            }
            
            _currentSelectedGroup = null;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
        }

        /// <summary>
        /// 清除多选状态
        /// </summary>
        public void ClearMultiSelection()
        {
            try
            {
                // The batch flag keeps the collection handler quiet, so the finally block raises
                // the notifications once.
                _isBatchUpdating = true;
                ClearMultiSelectionInternal();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("清除多选状态失败: " + ex.Message);
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
        }

        /// <summary>
        /// 内部清除多选方法（不触发通知和批量标志）
        /// </summary>
        private void ClearMultiSelectionInternal()
        {
            // 逐个设置 IsMultiSelected = false，正确触发属性改变通知
            foreach (var device in SelectedDevices.ToArray())
            {
                // Flags are reset on each device so its bindings update; SelectedTreeItemModel and
                // the anchors are left as they are.
                device.IsMultiSelected = false;
                device.IsItemSelected = false;
            }
            SelectedDevices.Clear();
            _selectedDevicesSet.Clear();
        }

        /// <summary>
        /// 选中分组下的所有设备
        /// </summary>
        /// <param name="item">树节点项</param>
        /// <param name="clearFirst">是否先清除已有选中</param>
        private void SelectAllDevicesInGroup(TreeItemModel item, bool clearFirst = false)
        {
            if (item == null) return;

            if (clearFirst)
            {
                ClearMultiSelectionInternal();
            }

            foreach (var child in item.Children)
            {
                // Hidden nodes, and everything below a hidden group, are skipped.
                if (child.IsVisible)
                {
                    if (child is TreeDeviceItemModel device)
                    {
                        // Devices that are already selected are not added again, so the collection
                        // never holds duplicates.
                        if (!_selectedDevicesSet.Contains(device))
                        {
                            // 先设置属性（触发属性改变通知），再加入集合
                            device.IsMultiSelected = true;
                            device.IsItemSelected = true;
                            SelectedDevices.Add(device);
                            _selectedDevicesSet.Add(device);
                        }
                    }
                    else if (child is TreeGroupItemModel group)
                    {
                        SelectAllDevicesInGroup(group);
                    }
                }
            }
        }

        /// <summary>
        /// 获取指定分组下的所有设备（包括子分组）
        /// </summary>
        private List<TreeDeviceItemModel> GetAllDevicesInGroup(TreeGroupItemModel group)
        {
            // Only visible devices are returned, in tree order, and hidden subgroups are not
            // entered.
            var devices = new List<TreeDeviceItemModel>();
            CollectDevicesRecursive(group, devices);
            return devices;
        }

        /// <summary>
        /// 递归收集设备
        /// </summary>
        private void CollectDevicesRecursive(TreeItemModel item, List<TreeDeviceItemModel> devices)
        {
            if (item?.Children == null) return;

            foreach (var child in item.Children)
            {
                if (child.IsVisible)
                {
                    if (child is TreeDeviceItemModel device)
                    {
                        devices.Add(device);
                    }
                    else if (child is TreeGroupItemModel group)
                    {
                        CollectDevicesRecursive(group, devices);
                    }
                }
            }
        }

        /// <summary>
        /// 切换分组选中状态（Ctrl点击分组）
        /// 逻辑：
        /// 1. 如果分组下所有设备都未选中 → 选中全部
        /// 2. 如果分组下所有设备都已选中 → 取消全部
        /// 3. 部分选中 → 补齐未选中的设备
        /// </summary>
        /// <param name="group">目标分组</param>
        private void ToggleGroupSelection(TreeGroupItemModel group)
        {
            if (group == null) return;

            var devicesInGroup = GetAllDevicesInGroup(group);
            if (devicesInGroup.Count == 0) return;

            // Example: a group with 3 visible devices and 1 selected adds the other 2; with all 3
            // selected, all 3 are removed.
            bool allSelected = devicesInGroup.All(d => _selectedDevicesSet.Contains(d));

            try
            {
                _isBatchUpdating = true;
                if (allSelected)
                {
                    // 全部已选中 → 取消选中
                    foreach (var device in devicesInGroup)
                    {
                        RemoveDeviceFromMultiSelection(device);
                    }
                }
                else
                {
                    // 部分或全部未选中 → 补齐未选中的设备
                    foreach (var device in devicesInGroup)
                    {
                        if (!_selectedDevicesSet.Contains(device))
                        {
                            // 先设置属性（触发属性改变通知），再加入集合
                            device.IsMultiSelected = true;
                            device.IsItemSelected = true;
                            SelectedDevices.Add(device);
                            _selectedDevicesSet.Add(device);
                        }
                    }
                }
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
                RaiseMainPageSelectionChangedFromSelectedDevices();
                PublishMultiSelectDeviceTreeItemMessage();
            }
            finally
            {
                _isBatchUpdating = false;
            }
        }

        /// <summary>
        /// 选择设备范围到目标分组（Shift点击分组）
        /// 兼容处理：
        /// 1. 如果有上次选中的设备，从该设备到目标分组的设备
        /// 2. 如果没有明确锚点，退化为全选目标分组
        /// 3. 批量选择期间抑制通知
        /// </summary>
        /// <param name="targetGroup">目标分组</param>
        private void SelectDeviceRangeToGroup(TreeGroupItemModel targetGroup)
        {
            // A group with no visible devices changes nothing.
            var devicesInGroup = GetAllDevicesInGroup(targetGroup);
            if (devicesInGroup.Count == 0) return;

            var allVisibleDevices = GetAllVisibleDevices(TreeViewItems);
            // The first Shift anchor of a run is preferred over the last clicked item.
            var startPointer = _shiftStartAnchor ?? _lastClickedItem;
            // Without an anchor, the group's visible devices are added to the current selection
            // without clearing it and without a publish.
            if (startPointer == null)
            {
                // 如果没有锚点，退化为全选目标分组
                SelectAllDevicesInGroup(targetGroup);
                _lastClickedItem = targetGroup;
                return;
            }

            // 获取锚点和目标分组的索引范围
            int? startIndex = null;
            int? endIndex = null;

            // 确定起始点索引
            if (startPointer is TreeDeviceItemModel startDevice)
            {
                // IndexOf gives -1 when the anchor device is not visible, which sends the method
                // to the fallback below.
                startIndex = allVisibleDevices.IndexOf(startDevice);
                endIndex = startIndex; // 先设为相同，后面会更新
            }
            else if (startPointer is TreeGroupItemModel startGroupDevices)
            {
                var startGroupDevicesList = GetAllDevicesInGroup(startGroupDevices);
                if (startGroupDevicesList.Count > 0)
                {
                    // A group anchor spans the indexes of its first and last visible devices.
                    startIndex = allVisibleDevices.IndexOf(startGroupDevicesList.First());
                    endIndex = allVisibleDevices.IndexOf(startGroupDevicesList.Last());
                }
            }

            // 确定目标分组的索引范围
            int? targetStartIndex = null;
            int? targetEndIndex = null;
            
            // Finds the first and last indexes of the target group's devices in the flattened
            // list; Contains on the list is a linear scan for each index.
            for (int i = 0; i < allVisibleDevices.Count; i++)
            {
                if (devicesInGroup.Contains(allVisibleDevices[i]))
                {
                    if (targetStartIndex == null) targetStartIndex = i;
                    targetEndIndex = i;
                }
            }

            if (startIndex == null || startIndex < 0 || endIndex == null || targetStartIndex == null || targetEndIndex == null)
            {
                // 兼容处理：如果无法确定范围，退化为全选目标分组
                SelectAllDevicesInGroup(targetGroup);
                _lastClickedItem = targetGroup;
                return;
            }

            // 确定选择的范围
            int minIndex = startIndex.Value;
            // Example: visible devices 0 to 9, anchor device at 2 and target group at 5 to 7
            // select 2 to 7; an anchor device at 8 is after 5, so the range becomes 5 to 8.
            int maxIndex = targetStartIndex.Value;

            if (minIndex > maxIndex)
            {
                // 如果start在targetGroup起点之后，交换范围
                (minIndex, maxIndex) = (targetStartIndex.Value, endIndex.Value);
            }
            else
            {
                // 如果start在targetGroup之前
                maxIndex = targetEndIndex.Value;
            }

            try
            {
                _isBatchUpdating = true;
                // The range replaces the previous selection instead of adding to it.
                ClearMultiSelectionInternal();

                // 选择范围内的所有设备
                for (int i = minIndex; i <= maxIndex; i++)
                {
                    var device = allVisibleDevices[i];
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }

                // The target group becomes the last clicked item, while the Shift anchor stays for
                // the next Shift click.
                _lastClickedItem = targetGroup;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
                RaiseMainPageSelectionChangedFromSelectedDevices();
                PublishMultiSelectDeviceTreeItemMessage();
            }
            finally
            {
                _isBatchUpdating = false;
            }
        }

        /// <summary>
        /// 将之前选中的项包含进来（Ctrl点击后之前选中的项不应该取消）
        /// </summary>
        private void EnsurePreviousSelectionIncluded()
        {
            // Called on the first Ctrl click of a run, so the previously clicked device, or the
            // visible devices of the previously clicked group, joins the set before toggling; the
            // following add or remove raises the notifications.
            if (_lastClickedItem == null) return;

            if (_lastClickedItem is TreeGroupItemModel group)
            {
                var devicesInGroup = GetAllDevicesInGroup(group);
                foreach (var device in devicesInGroup)
                {
                    if (!_selectedDevicesSet.Contains(device))
                    {
                        device.IsMultiSelected = true;
                        device.IsItemSelected = true;
                        SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                    }
                }
            }
            else if (_lastClickedItem is TreeDeviceItemModel device)
            {
                if (!_selectedDevicesSet.Contains(device))
                {
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }
            }
        }

        /// <summary>
        /// 添加设备到选中列表
        /// </summary>
        private void AddDeviceToSelection(TreeDeviceItemModel device)
        {
            // The size before adding tells whether this device is the first in an empty set.
            int countBefore = _selectedDevicesSet.Count;
            if (!_selectedDevicesSet.Contains(device))
            {
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
            }
            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            // 从无选中加入第一台设备时，将其设为当前选中项
            if (countBefore == 0 && _selectedDevicesSet.Count == 1)
            {
                // The first device added to an empty set becomes SelectedTreeItemModel directly,
                // without going through OnItemSelected.
                SelectedTreeItemModel = device;
            }
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 从选中列表移除设备
        /// </summary>
        private void RemoveDeviceFromMultiSelection(TreeDeviceItemModel device)
        {
            // Flags are cleared even when the device is not in the set.
            device.IsMultiSelected = false;
            device.IsItemSelected = false;
            if (_selectedDevicesSet.Contains(device))
            {
                SelectedDevices.Remove(device);
                _selectedDevicesSet.Remove(device);
            }
            // Removing the primary selection clears it, and nothing replaces it here.
            if (device == SelectedTreeItemModel)
            {
                SelectedTreeItemModel = null;
            }
        }

        /// <summary>
        /// Ctrl 点击时从选中列表移除设备，并更新锚点、发布选中变化
        /// </summary>
        private void RemoveDeviceFromSelection(TreeDeviceItemModel device)
        {
            // Unlike ToggleDeviceSelection, this can empty the set: a Ctrl click on the only
            // selected device publishes an empty list.
            RemoveDeviceFromMultiSelection(device);
            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 添加分组的所有设备到选中列表
        /// </summary>
        private void AddGroupDevicesToSelection(TreeGroupItemModel group)
        {
            var devicesInGroup = GetAllDevicesInGroup(group);
            foreach (var device in devicesInGroup)
            {
                if (!_selectedDevicesSet.Contains(device))
                {
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }
            }
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 切换设备选中状态
        /// </summary>
        private void ToggleDeviceSelection(TreeDeviceItemModel device)
        {
            if (device == null) return;

            // 如果当前多选集合只有一台设备且已选中它，不允许继续取消（保底一台不取消）
            if (_selectedDevicesSet.Contains(device))
            {
                // The last selected device cannot be deselected here; the method returns with no
                // notification or publish.
                if (_selectedDevicesSet.Count != 1)
                    RemoveDeviceFromMultiSelection(device);
                else
                    return;
            }
            else
            {
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
            }

            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 选择设备范围
        /// </summary>
        public void SelectDeviceRange(TreeDeviceItemModel targetDevice)
        {
            if (targetDevice == null) return;

            // 优先使用Shift的锚点，如果没有则使用上次单击的项
            var startPointer = _shiftStartAnchor ?? _lastClickedItem;
            // Without an anchor the range degenerates to toggling the target device.
            if (startPointer == null)
            {
                ToggleDeviceSelection(targetDevice);
                return;
            }

            var allVisibleDevices = GetAllVisibleDevices(TreeViewItems);
            // targetIndex is -1 when the target is hidden, which sends the method to the toggle
            // fallback.
            int targetIndex = allVisibleDevices.IndexOf(targetDevice);

            // 计算起始点的索引和结束索引
            int? startIndex = null;
            int? endIndex = null;

            if (startPointer is TreeDeviceItemModel startDevice)
            {
                startIndex = allVisibleDevices.IndexOf(startDevice);
                endIndex = startIndex; // 初始相等，后续根据起始点是设备还是分组调整
            }
            else if (startPointer is TreeGroupItemModel startGroup)
            {
                var devicesInGroup = GetAllDevicesInGroup(startGroup);
                if (devicesInGroup.Count > 0)
                {
                    startIndex = allVisibleDevices.IndexOf(devicesInGroup.First());
                    endIndex = allVisibleDevices.IndexOf(devicesInGroup.Last());
                }
            }

            if (startIndex == null || startIndex < 0 || endIndex == null || targetIndex == -1)
            {
                ToggleDeviceSelection(targetDevice);
                return;
            }

            // 计算范围
            int minIndex, maxIndex;
            
            // A group anchor covers its first to last visible device, so the range is widened to
            // include the whole group.
            if (startPointer is TreeGroupItemModel)
            {
                // 如果锚点是分组，则需要额外处理：
                // 1) 如果目标在该分组内（startIndex<=targetIndex<=endIndex），则覆盖为分组范围
                // 2) 如果目标在该分组之前（targetIndex<startIndex），则从 target 选到该分组末尾
                // 3) 如果目标在该分组之后（targetIndex>endIndex），则从该分组起始选到 target
                if (targetIndex < startIndex.Value)
                {
                    // Example: a group anchor spanning 4 to 6 with target 1 selects 1 to 6, with
                    // target 9 selects 4 to 9, and with target 5 selects 4 to 6.
                    minIndex = targetIndex;
                    maxIndex = endIndex.Value;
                }
                else if (targetIndex > endIndex.Value)
                {
                    minIndex = startIndex.Value;
                    maxIndex = targetIndex;
                }
                else
                {
                    // targetIndex 位于分组内部，使用分组范围
                    minIndex = startIndex.Value;
                    maxIndex = endIndex.Value;
                }
            }
            else
            {
                // 锚点为设备：仍按设备到目标设备进行连续选择
                minIndex = startIndex.Value;
                // Example: anchor device at 7 and target at 3 are swapped into the range 3 to 7.
                maxIndex = targetIndex;
                if (minIndex > maxIndex)
                {
                    // 如果起始点在目标之后，保证 minIndex <= maxIndex
                    (minIndex, maxIndex) = (targetIndex, startIndex.Value);
                }
            }

            try
            {
                _isBatchUpdating = true;
                ClearMultiSelectionInternal();

                for (int i = minIndex; i <= maxIndex; i++)
                {
                    var device = allVisibleDevices[i];
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }
            }
            finally
            {
                _isBatchUpdating = false;
                // 批量选择完成后统一刷新一次 UI
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 选中分组下的所有设备（分组单击处理）
        /// </summary>
        public void SelectGroupDevices(TreeGroupItemModel group)
        {
            // Adds the group's visible devices to the existing selection; it publishes nothing and
            // raises no MainPageSelectionChanged.
            if (group == null) return;

            try
            {
                _isBatchUpdating = true;
                SelectAllDevicesInGroup(group);
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
        }

        /// <summary>
        /// 获取所有可见设备列表
        /// </summary>
        private List<TreeDeviceItemModel> GetAllVisibleDevices(TreeItemModel item)
        {
            // Descends into every group whatever its visibility and checks IsVisible only on
            // devices, unlike GetAllDevicesInGroup; the tree order gives the index space for range
            // selection.
            var devices = new List<TreeDeviceItemModel>();
            if (item == null) return devices;

            // 添加当前项（如果是设备）
            foreach (var child in item.Children)
            {
                if (child is TreeDeviceItemModel device)
                {
                    if (device.IsVisible)
                        devices.Add(device);
                }
                else if (child is TreeGroupItemModel group)
                {
                    devices.AddRange(GetAllVisibleDevices(group));
                }
            }

            return devices;
        }
        #endregion

        #region 修饰键处理核心逻辑

        /// <summary>
        /// 处理带修饰键的点击（核心逻辑）
        /// </summary>
        /// <param name="item">树节点项</param>
        /// <param name="isCtrlPressed">是否按住Ctrl键</param>
        /// <param name="isShiftPressed">是否按住Shift键</param>
        public void HandleClickWithModifiers(TreeItemModel item, bool isCtrlPressed, bool isShiftPressed)
        {
            try
            {
                // 空白区域点击处理
                if (item == null)
                {
                    // 点击空白区域：如果没有修饰键，清除所有选中
                    if (!isCtrlPressed && !isShiftPressed)
                    {
                        // A blank click without modifiers clears the set and both anchors; with a
                        // modifier held the selection is kept.
                        ClearMultiSelection();
                        _shiftStartAnchor = null;
                        _ctrlStartAnchor = null;
                    }
                    // 有修饰键时点击空白区域：不做任何操作（保持现有选中状态）
                    return;
                }

                // 设备节点处理
                if (item is TreeDeviceItemModel device)
                {
                    // Shift needs an earlier click; without one, a Shift click falls through to
                    // the Ctrl check and then to the plain-click path.
                    if (isShiftPressed && _lastClickedItem != null)
                    {
                        // Shift连续选中
                        if (_shiftStartAnchor == null)
                        {
                            // The first Shift click of a run fixes the anchor; later Shift clicks
                            // reuse it until a Ctrl or plain click resets it, and the range
                            // selection does not move _lastClickedItem.
                            _shiftStartAnchor = _lastClickedItem;
                        }
                        SelectDeviceRange(device);
                    }
                    else if (isCtrlPressed)
                    {
                        // Ctrl逐个切换选中状态
                        if (_ctrlStartAnchor == null)
                        {
                            // The first Ctrl click of a run records the anchor and pulls the
                            // previous item into the set.
                            _ctrlStartAnchor = _lastClickedItem;
                            EnsurePreviousSelectionIncluded(); // 确保之前选中的项不会被取消
                        }

                        // Ctrl toggles the device, and this removal can leave the set empty.
                        if (_selectedDevicesSet.Contains(device))
                        {
                            RemoveDeviceFromSelection(device);
                        }
                        else
                        {
                            AddDeviceToSelection(device);
                        }
                        // A Ctrl click ends any Shift run.
                        _shiftStartAnchor = null;
                    }
                    else
                    {
                        // 普通点击：先判断当前是多选状态，
                        // 再执行原有的「清除多选 + 选中单设备」逻辑，最后根据是否为多选
                        // 来决定是否需要重新发布单设备选中消息（多选 -> 单选 清空播放）
                        bool wasMultiSelect = _selectedDevicesSet.Count > 1;

                                // After clearing, the set is empty, so the device is always added
                                // and LeftClick runs; re-clicking the device that was already the
                                // only selection therefore publishes nothing, because LeftClick
                                // ignores an unchanged item unless wasMultiSelect is true.
                                ClearMultiSelection();
                                // 设置单个设备为选中状态（与Ctrl+Click保持一致的选中效果）
                                device.IsMultiSelected = true;
                                device.IsItemSelected = true;
                                // After ClearMultiSelection this check is always true.
                                if (!_selectedDevicesSet.Contains(device))
                                {
                                    SelectedDevices.Add(device);
                                    _selectedDevicesSet.Add(device);
                                    LeftClick(device, wasMultiSelect);
                                }

                        // A plain click resets both anchors and makes the device the start of the
                        // next Shift or Ctrl run.
                        _lastClickedItem = device;
                        _shiftStartAnchor = null;
                        _ctrlStartAnchor = null;
                    }

                }
                // 分组节点处理
                else if (item is TreeGroupItemModel group)
                {
                    // Ctrl on a group toggles all of its visible devices and makes the group the
                    // last clicked item.
                    if (isCtrlPressed)
                    {
                       // Ctrl逐个切换选中状态
                        if (_ctrlStartAnchor == null)
                        {
                            _ctrlStartAnchor = _lastClickedItem;
                            EnsurePreviousSelectionIncluded(); // 确保之前选中的项不会被取消
                        }

                        ToggleGroupSelection(group);
                        _lastClickedItem = group;
                        _shiftStartAnchor = null;
                    }
                    else if (isShiftPressed)
                    {
                        // Shift: 点击组→从上次选中的项到该组连续全选
                        // 记录当前选中的分组
                        if (_shiftStartAnchor == null)
                        {
                            // Shift on a group does not require an earlier click; with no anchor,
                            // SelectDeviceRangeToGroup adds the group's devices to the selection.
                            _shiftStartAnchor = _lastClickedItem;
                        }
                        SelectDeviceRangeToGroup(group);
                        _currentSelectedGroup = group;
                    }
                    else
                    {
                        // 检查：如果当前分组已被选中，则不需要重复操作
                        if (group.IsItemSelected && _currentSelectedGroup == group)
                        {
                            // A second plain click on the group that is already selected does
                            // nothing.
                            return;
                        }
                        
                        // 取消其他选中项
                        SetIsEditingRecursive(TreeViewItems, false);
                        // The previous group's visible devices are deselected before the whole set
                        // is cleared; OnItemSelected then publishes the group as a single item
                        // after the debounce.
                        ClearDevicesInPreviousGroup(); // 清除上一个分组的设备状态
                        ClearMultiSelection();
                        // 选中分组
                        OnItemSelected(group);
                        _currentSelectedGroup = group;
                        _lastClickedItem = group;
                        _shiftStartAnchor = null;
                        _ctrlStartAnchor = null;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the selection and Shift anchor are cleared; the
                // Ctrl anchor is kept.
                NLogHelper.LogError("HandleClickWithModifiers 处理点击失败: " + ex.Message);
                ClearMultiSelection();
                _shiftStartAnchor = null;
            }
        }

        #endregion
        /// <summary>
        /// Sends tracking for one device; a missing device or blank Sn sends nothing.
        /// </summary>
        protected static void TrackTerminalControlResult(TerminalControlOperationType operationType, ControlPageName pageName, DeviceModel device, bool success, string value = "", string reason = "")
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Sn))
            {
                return;
            }

            // DeviceType Cabot maps to the Capsule terminal type string, and every other device
            // type maps to DecodeBox.
            string terminalType = device.DeviceType == DeviceType.Cabot
                ? OperationTypeConverter.ToTerminalTypeString(TerminalType.Capsule)
                : OperationTypeConverter.ToTerminalTypeString(TerminalType.DecodeBox);
            string tableId = device.ModelId.ToString();
            TerminalControlTrackingHelper.Track(operationType, pageName, terminalType, device.Sn, success, value, reason, tableId);
        }
    }
}
