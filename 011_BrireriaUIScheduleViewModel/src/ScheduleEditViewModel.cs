/*
 * Backs a schedule editing page. It loads the common-type programs, runs a program check on each
 * one, and orders them so that programs matching the device resolution come first. It filters that
 * list by search text and uses it to create schedule-to-playlist relations, which are saved
 * through a service before they are drawn in the edit area. While the page is loaded it listens to
 * message-center topics for device counts, publish task status and progress, and publish button
 * states. Publishing state is found by matching task names against the loaded schedule's name. A
 * successful publish shows a five-second countdown before the success panel hides.
 * ReleaseResources drops subscriptions, the timer, the program lists and the schedule, and a later
 * OnLoaded subscribes again.
 */
using Base.MessageCenter;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Models;
using Brireria.Bll;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.ProgramCheck;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.View;
using Brireria.UI.TaskCenter.ViewModel;
using Brireria.UI.Schedule.View.Component;
using Brireria.UI.Schedule.ViewModel.Component;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BLL.Program;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// The base class supplies SelectedTreeItemModel, which the publish commands read when clicked.
    /// The base constructor receives false; the overridden OnTreeItemSelectChanged does nothing.
    /// </summary>
    public class ScheduleEditViewModel : UiDeviceSelectedViewModel
    {
        #region properties

        /// <summary>
        /// The four device counters are written only by the DeviceStateChanged_* message handlers,
        /// and only when the payload is an int; any other payload leaves the previous value in
        /// place.
        /// </summary>
        private int _allCount;
        public int AllCount
        {
            get { return _allCount; }
            set { SetProperty(ref _allCount, value); }
        }

        private int _onlineLoggedCount;
        public int OnlineLoggedCount
        {
            get { return _onlineLoggedCount; }
            set { SetProperty(ref _onlineLoggedCount, value); }
        }

        private int _onlineNotLoggedCount;
        public int OnlineNotLoggedCount
        {
            get { return _onlineNotLoggedCount; }
            set { SetProperty(ref _onlineNotLoggedCount, value); }
        }

        private int _offlineCount;
        public int OfflineCount
        {
            get { return _offlineCount; }
            set { SetProperty(ref _offlineCount, value); }
        }

        /// <summary>
        /// Supplied at construction and used as the confirm callback of the prompt shown when no
        /// program exists to schedule.
        /// </summary>
        private readonly Action _skipProgramPage;

        /// <summary>
        /// Guards the message subscriptions so that EnsureMessageSubscriptions and
        /// RemoveMessageSubscriptions can each be called repeatedly without subscribing twice or
        /// unsubscribing handlers that were never added.
        /// </summary>
        private bool _messageSubscribed;

        /// <summary>
        /// Starts true. It becomes false in OnLoaded and LoadPlaylist and true again at the end of
        /// ReleaseResources. Combined with _messageSubscribed, it decides whether ReleaseResources
        /// has any work to do.
        /// </summary>
        private bool _heavyResourcesReleased = true;

        /// <summary>
        /// 设备信息
        /// </summary>
        private DeviceModel _deviceModel;
        /// <summary>
        /// Set by LoadPlaylist and cleared by ReleaseResources. It decides which programs are
        /// recommended when sorting and supplies the SN for save tracking (empty when null).
        /// </summary>
        protected DeviceModel DeviceModel { get { return _deviceModel; } }

        /// <summary>
        /// 排期Model
        /// </summary>
        private ScheduleData _scheduleModel;
        public ScheduleData ScheduleModel { get { return _scheduleModel; } set { SetProperty(ref _scheduleModel, value); } }

        /// <summary>
        /// 登录委托
        /// </summary>
        public Action LoginAction { get; set; }

        /// <summary>
        /// 添加新排期
        /// </summary>
        /// <param name="satrtDateTime"></param>
        /// <param name="endDateTime"></param>
        public void AddNewSchedule(DateTime satrtDateTime, DateTime endDateTime)
        {
            #region  新建排期时无有效节目

            // With nothing to schedule, a prompt is shown whose confirm runs _skipProgramPage. The
            // method returns here even if the dialog's DataContext is not the expected type, so
            // the add window never opens.
            if (PlayListDatas == null || PlayListDatas.Count == 0)
            {
                var view = new DialogWindow(true);
                if (view.DataContext is DialogBoxViewModel viewModel)
                {
                    viewModel.SetDialogType(DialogType.Prompt);
                    viewModel.Content = ResourceDictionaryManager.GetResource("AddSchedule_Tip1");
                    viewModel.ContentTip = ResourceDictionaryManager.GetResource("AddSchedule_Tip2");
                    viewModel.TipsVisibility = Visibility.Visible;
                    viewModel.ConfirmCallback = _skipProgramPage;
                    view.ShowDialog();
                }
                return;
            }

            #endregion

            // The add dialog starts with the given time range. Picking a program reopens the
            // selector with the current choice preselected, and confirm creates the relation
            // through the other overload before closing. If the DataContext is not
            // AddScheduleViewModel, the window still opens but has no callbacks.
            var addScheduleUC = new AddScheduleWindow();
            var viewModel00 = addScheduleUC.DataContext;
            if (viewModel00 is AddScheduleViewModel viewModel1)
            {
                viewModel1.InitDateTime(satrtDateTime, endDateTime);
                viewModel1.SelectProgramAction = res =>
                {
                    SelectProgram(res, viewModel1.SelectedProgram?.Uuid);
                };
                viewModel1.ConfirmAction = () =>
                {
                    //具体的操作
                    AddNewSchedule(viewModel1.SelectedProgram, viewModel1.RepeatModeInfo);
                    addScheduleUC.Close();
                };
            }

            addScheduleUC.ShowDialog();
        }

        /// <summary>
        /// 添加新排期
        /// </summary>
        /// <param name="playListData"></param>
        /// <param name="repeatMode"></param>
        public void AddNewSchedule(PlayListData playListData, RepeatMode repeatMode)
        {
            // A missing program or a missing loaded schedule are treated the same way: both are
            // logged and shown as the add-failed toast, and nothing is created.
            if (playListData == null || ScheduleModel == null)
            {
                NLogHelper.LogInfo("AddNewSchedule playListData is null");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Time_AddFail"), ResultType.Error);
                return;
            }
            
            // The relation gets a new GUID and a priority one above the highest existing one, or 0
            // for the first. For example, existing priorities 0, 3 and 1 give the new relation 4,
            // and gaps are kept.
            var schedule2Playlist = new Schedule2Playlist
            {
                Uuid = Guid.NewGuid().ToString(),
                PlaylistUuid = playListData.Uuid,
                ScheduleUuid = ScheduleModel.Uuid,
                ConstraintName = playListData.Name,
                PlayListModel = playListData,
                ConstraintPriority = ScheduleModel.RelationList.Count > 0 ? ScheduleModel.RelationList.Select(x=>x.ConstraintPriority).Max() + 1 : 0
            };

            // The chosen repeat mode is applied to the relation through RepeatModeExpand.ConvertTo
            // before it is saved.
            RepeatModeExpand.ConvertTo(repeatMode, schedule2Playlist);
            // The in-memory list and the grid change only after the service reports a successful
            // save, so a failure leaves ScheduleModel exactly as it was.
            if (!NormalSingleton<Schedule2PlayListService>.Instance.AddScheduleRelation(schedule2Playlist))
            {
                NLogHelper.LogInfo("新建排期保存数据库失败！");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Time_AddFail"), ResultType.Error);
                return;
            }

            // The relation is added to RelationList first, so the next added relation's priority
            // accounts for it. It is then drawn, and finally marked selected.
            ScheduleModel.RelationList.Add(schedule2Playlist);
            ScheduleEditArea.DrawScheduleToGridSingle(schedule2Playlist);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Time_AddSuccess"), ResultType.Success);
            schedule2Playlist.SetSelected(true);
        }

        /// <summary>
        /// Given to the property panel in the constructor. It reuses the program selector with the
        /// current program's uuid preselected.
        /// </summary>
        public void ReplaceProgram(string uuid, Action<PlayListData> replaceProgramResult)
        {
            SelectProgram(replaceProgramResult, uuid);
        }

        /// <summary>
        /// 选择节目
        /// </summary>
        /// <param name="selectProgramResult"></param>
        /// <param name="uuid"></param>
        public void SelectProgram(Action<PlayListData> selectProgramResult, string uuid = null)
        {
            // Runs a modal picker. Confirm passes the chosen program to the caller's callback and
            // closes the picker. With no loaded programs, the picker shows an empty list and
            // nothing is preselected.
            var view = new SelectProgramWindow();
            if (view.DataContext is SelectProgramViewModel viewModelSelect)
            {
                viewModelSelect.ProgramList = new ObservableCollection<PlayListData>();
                if (PlayListDatas != null)
                {
                    // OrderBy on the negated flag puts programs that pass the check first, because
                    // false sorts before true. LINQ ordering is stable, so each group keeps its
                    // recommended-then-others order from SortPlaylist.
                    var list = PlayListDatas.OrderBy(x=>!x.IsProgramCheckPass).ToList();
                    list.ForEach(x => x.IsVisibility = true);
                    viewModelSelect.ProgramList = new ObservableCollection<PlayListData>(list);
                    // When no program has the given uuid (or uuid is null), FirstOrDefault yields
                    // null and that null is passed as the preselection.
                    viewModelSelect.SelectProgram(list.FirstOrDefault(x=>x.Uuid == uuid));
                }

                viewModelSelect.ConfirmAction = res =>
                {
                    selectProgramResult.Invoke(res);
                    view.Close();
                };
            }
            view.ShowDialog();
        }

        /// <summary>
        /// Set once in the constructor through the backing field. It draws relations on the grid
        /// and is cleared in ReleaseResources.
        /// </summary>
        private ScheduleEditAreaViewModel _scheduleEditAreaViewModel;
        public ScheduleEditAreaViewModel ScheduleEditArea
        {
            get => _scheduleEditAreaViewModel;
            set
            {
                _scheduleEditAreaViewModel = value;
                RaisePropertyChanged("ScheduleEditArea");
            }
        }

        /// <summary>
        /// Set once in the constructor. It receives the loaded schedule in LoadParams and has its
        /// subscriptions and resources released on unload and release.
        /// </summary>
        private ScheduleEditPropertyViewModel _scheduleEditPropertyViewModel;
        public ScheduleEditPropertyViewModel ScheduleEditProperty
        {
            get => _scheduleEditPropertyViewModel;
            set
            {
                _scheduleEditPropertyViewModel = value;
                RaisePropertyChanged("ScheduleEditProperty");
            }
        }

        /// <summary>
        /// 系统节目
        /// </summary>
        private List<PlayListData> _playListDatas;
        /// <summary>
        /// The displayed list. Every assignment also copies it into the drag and drop handlers as
        /// two separate ObservableCollections, and null gives them empty collections. If either
        /// handler is missing, neither is updated.
        /// </summary>
        public List<PlayListData> PlayListDatas
        {
            get => _playListDatas;
            set
            {
                SetProperty(ref _playListDatas, value);
                if (PlayDragHandler == null || PlayDropHandler == null)
                {
                    return;
                }
                if (value == null)
                {
                    PlayDragHandler.AllFileItems = new ObservableCollection<PlayListData>();
                    PlayDropHandler.AllFileItems = new ObservableCollection<PlayListData>();
                    return;
                }
                PlayDragHandler.AllFileItems = new ObservableCollection<PlayListData>(value);
                PlayDropHandler.AllFileItems = new ObservableCollection<PlayListData>(value);
            }

        }

        /// <summary>
        /// 系统节目
        /// </summary>
        private List<PlayListData> _allPlayListDatas;
        /// <summary>
        /// The unfiltered source for the current device. SearchTextChanged always filters from it,
        /// so clearing the search restores every loaded program.
        /// </summary>
        public List<PlayListData> AllPlayListDatas
        {
            get => _allPlayListDatas;
            set
            {
                SetProperty(ref _allPlayListDatas, value);
            }
        }

        /// <summary>
        /// 没有节目的图片标识
        /// </summary>
        private bool _unExistProgramVisibility = true;
        /// <summary>
        /// Starts true. LoadPlaylist sets it when the loaded list is empty, which is separate from
        /// the not-found flag that reflects an empty search result.
        /// </summary>
        public bool UnExistProgramVisibility
        {
            get => _unExistProgramVisibility;
            set
            {
                SetProperty(ref _unExistProgramVisibility, value);
            }
        }

        /// <summary>
        /// 查不到节目的图片标识
        /// </summary>
        private bool _unFindProgramVisibility;
        public bool UnFindProgramVisibility
        {
            get => _unFindProgramVisibility;
            set
            {
                SetProperty(ref _unFindProgramVisibility, value);
            }
        }

        /// <summary>
        /// 搜索框文本
        /// </summary>
        private string _searchText;
        /// <summary>
        /// Every change stores the text first and then refilters right away, so filtering sees the
        /// new value.
        /// </summary>
        public string SearchText { get => _searchText; set {
                SetProperty(ref _searchText, value);
                SearchTextChanged(value);
            } }

        /// <summary>
        /// 拖拽的绑定模型
        /// </summary>
        private ScheduleDragHandler _scheduleDragHandler;
        public ScheduleDragHandler PlayDragHandler
        {
            get => _scheduleDragHandler;
            set
            {
                _scheduleDragHandler = value;
                RaisePropertyChanged("PlayDragHandler");
            }
        }

        /// <summary>
        /// 丢到的控件绑定模型
        /// </summary>
        private ScheduleDropHandler _scheduleDropHandler;
        public ScheduleDropHandler PlayDropHandler
        {
            get => _scheduleDropHandler;
            set
            {
                _scheduleDropHandler = value;
                RaisePropertyChanged("PlayDropHandler");
            }
        }

        #endregion

        #region constructor

        /// <summary>
        /// Both handlers are created before anything else so the PlayListDatas setter can mirror
        /// into them. The edit area receives AddNewSchedule, and the property panel receives
        /// ReplaceProgram and the area's selection-changed method, which wires the two panels
        /// together. These are assigned through fields, so no change notification is raised during
        /// construction.
        /// </summary>
        public ScheduleEditViewModel(Action skipProgramPage) : base(false)
        {
            PlayDragHandler = new ScheduleDragHandler();
            PlayDropHandler = new ScheduleDropHandler();
            _scheduleEditAreaViewModel = new ScheduleEditAreaViewModel(AddNewSchedule);
            _scheduleEditPropertyViewModel = new ScheduleEditPropertyViewModel(ReplaceProgram, _scheduleEditAreaViewModel.SelectedSchedule2PlaylistChanged);
            _skipProgramPage = skipProgramPage;
        }

        /// <summary>
        /// Marks the page as holding resources and subscribes to messages unless that was already
        /// done.
        /// </summary>
        public override void OnLoaded()
        {
            _heavyResourcesReleased = false;
            base.OnLoaded();
            EnsureMessageSubscriptions();
        }

        /// <summary>
        /// Unsubscribes and releases the property panel's subscriptions. Unlike ReleaseResources,
        /// it leaves the timer, the program lists and the loaded schedule untouched.
        /// </summary>
        public override void OnUnLoad()
        {
            RemoveMessageSubscriptions();
            ScheduleEditProperty.ReleaseSubscriptions();
            base.OnUnLoad();
        }

        /// <summary>
        /// 页面 hide 时释放重型资源，不销毁 ViewModel，以便再 show 时可快速恢复。
        /// 释放：消息订阅、定时器、大列表引用、排期/属性与视图层缓存；再次 OnLoaded 时会重新订阅。
        /// </summary>
        public void ReleaseResources()
        {
            // Returns early only when the resources are already released and no subscription is
            // active. A second call right after a full release therefore does nothing, while a
            // call after OnLoaded releases again.
            if (_heavyResourcesReleased && !_messageSubscribed) return;

            RemoveMessageSubscriptions();
            StopAndDisposeTimer();
            ClearPlaylistCaches();

            // Clearing the schedule and the edit area's visuals means LoadParams must run again
            // before the page can edit or publish.
            ScheduleModel = null;
            ScheduleEditArea.ClearVisuals();
            ScheduleEditProperty.ReleaseResources();

            // Setting IsShowTaskRunning to false also runs UpdateIsEnable, so the panels and both
            // publish buttons end up enabled after a release.
            IsShowTaskSuccess = false;
            IsShowTaskError = false;
            IsShowTaskRunning = false;
            _deviceModel = null;

            _heavyResourcesReleased = true;
            NLogHelper.LogInfo(LogModuleType.SchedulePublishDebug, $"[PerfTiming] ScheduleEditVM ReleaseResources hash={GetHashCode()}");
        }

        private void EnsureMessageSubscriptions()
        {
            if (_messageSubscribed) return;

            // Each topic is paired with a method-group handler. RemoveMessageSubscriptions passes
            // the same method groups so the same delegates are removed.
            MessageCenter.Instance.Subscribe("DeviceStateChanged_AllCount", OnAllCountAction);
            MessageCenter.Instance.Subscribe("DeviceStateChanged_OnlineLoggedCount", OnOnlineLoggedCountAction);
            MessageCenter.Instance.Subscribe("DeviceStateChanged_OnlineNotLoggedCount", OnOnlineNotLoggedCountAction);
            MessageCenter.Instance.Subscribe("DeviceStateChanged_OfflineCount", OnOfflineAction);
            MessageCenter.Instance.Subscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged);
            MessageCenter.Instance.Subscribe("TaskCenter_TaskGroupProgressChanged", OnTaskCenter_TaskGroupProgressChanged);
            MessageCenter.Instance.Subscribe("Schedule_PublishBtnIsEnableMessage", OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Subscribe("Schedule_BatchPublishBtnIsEnableMessage", OnBatchPublishBtnIsEnableAction);
            _messageSubscribed = true;
        }

        private void RemoveMessageSubscriptions()
        {
            // Skipped when nothing is subscribed, so calling it from both OnUnLoad and
            // ReleaseResources is harmless.
            if (!_messageSubscribed) return;

            MessageCenter.Instance.Unsubscribe("DeviceStateChanged_AllCount", OnAllCountAction);
            MessageCenter.Instance.Unsubscribe("DeviceStateChanged_OnlineLoggedCount", OnOnlineLoggedCountAction);
            MessageCenter.Instance.Unsubscribe("DeviceStateChanged_OnlineNotLoggedCount", OnOnlineNotLoggedCountAction);
            MessageCenter.Instance.Unsubscribe("DeviceStateChanged_OfflineCount", OnOfflineAction);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskGroupProgressChanged", OnTaskCenter_TaskGroupProgressChanged);
            MessageCenter.Instance.Unsubscribe("Schedule_PublishBtnIsEnableMessage", OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Unsubscribe("Schedule_BatchPublishBtnIsEnableMessage", OnBatchPublishBtnIsEnableAction);
            _messageSubscribed = false;
        }

        /// <summary>
        /// Setting PlayListDatas to null already empties the handlers through its setter. The
        /// explicit resets below also cover the case where one handler is null and the setter
        /// returned early.
        /// </summary>
        private void ClearPlaylistCaches()
        {
            AllPlayListDatas = null;
            PlayListDatas = null;

            if (PlayDragHandler != null)
            {
                PlayDragHandler.AllFileItems = new ObservableCollection<PlayListData>();
            }
            if (PlayDropHandler != null)
            {
                PlayDropHandler.AllFileItems = new ObservableCollection<PlayListData>();
            }
        }

        #region 设备统计事件

        private void OnAllCountAction(object sender, MessageEventArgs message)
        {
            // Only an int payload is applied, and the same pattern holds for the other three
            // counters.
            if (message.Data is int count)
            {
                AllCount = count;
            }
        }

        private void OnOnlineLoggedCountAction(object sender, MessageEventArgs message)
        {
            if (message.Data is int count)
            {
                OnlineLoggedCount = count;
            }
        }

        private void OnOnlineNotLoggedCountAction(object sender, MessageEventArgs message)
        {
            if (message.Data is int count)
            {
                OnlineNotLoggedCount = count;
            }
        }

        private void OnOfflineAction(object sender, MessageEventArgs message)
        {
            if (message.Data is int count)
            {
                OfflineCount = count;
            }
        }

        #endregion

        #endregion

        #region method

        /// <summary>
        /// 搜索文本变化时过滤节目
        /// </summary>
        public void SearchTextChanged(string searchText)
        {
            // Does nothing before LoadPlaylist has filled the source list. After that, an empty
            // search restores the full sorted list.
            if (AllPlayListDatas == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(searchText))
            {
                PlayListDatas = SortPlaylist(AllPlayListDatas, _deviceModel);
            }
            else
            {
                var matched = new List<PlayListData>();
                foreach (var playListData in AllPlayListDatas)
                {
                    // A case-insensitive substring match using the current culture; for example, a
                    // search for "news" matches "Morning News".
                    if (playListData.Name.Contains(searchText, StringComparison.CurrentCultureIgnoreCase))
                    {
                        matched.Add(playListData);
                    }
                }
                PlayListDatas = SortPlaylist(matched, _deviceModel);
            }

            // SortPlaylist returns null rather than an empty list, so both cases mean nothing
            // matched.
            UnFindProgramVisibility = PlayListDatas == null || PlayListDatas.Count == 0;
        }

        /// <summary>
        /// Intentionally empty: selecting another tree item changes nothing here, because the
        /// publish commands read the selection when they run.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
        }

        /// <summary>
        /// 加载仓库数据
        /// </summary>
        public void LoadParams(ScheduleData data)
        {
            // The schedule goes to both panels, and then the publishing state is recomputed from
            // the task manager, which also hides any success or error panel left over from another
            // schedule.
            ScheduleModel = data;
            ScheduleEditArea.LoadParams(data);
            ScheduleEditProperty.LoadParams(data);
            UpdateTaskRunningVisibility();
        }

        /// <summary>
        /// 加载数据源
        /// </summary>
        public void LoadScheduleName(string uuid, string name)
        {
            // Renames only when the uuid matches the loaded schedule. Because publish tasks are
            // matched by name, the new name affects which tasks count as this schedule's tasks.
            if (ScheduleModel != null && ScheduleModel.Uuid == uuid)
            {
                ScheduleModel.Name = name;
            }
        }
        public void LoadPlaylist(DeviceModel deviceModel)
        {
            // Clears the old lists before switching devices. It then loads only common-type
            // programs, checks each one, and sorts them against the new device.
            ClearPlaylistCaches();
            _deviceModel = deviceModel;
            _heavyResourcesReleased = false;

            //仓库物料源
            AllPlayListDatas = NormalSingleton<PlayListService>.Instance.GetPlayListDatasByProgramType(ProgramType.Common);
            ProgramCheckAll(AllPlayListDatas);
            PlayListDatas = SortPlaylist(AllPlayListDatas, deviceModel);
            UnExistProgramVisibility = PlayListDatas == null || PlayListDatas.Count == 0;
            // Resets the not-found flag; SearchText itself is not cleared here.
            UnFindProgramVisibility = false;
        }

        /// <summary>
        /// Writes IsProgramCheckPass on every program. SelectProgram relies on that flag to list
        /// passing programs first. A null list is ignored.
        /// </summary>
        public void ProgramCheckAll(List<PlayListData> playListDatas)
        {
            if (playListDatas == null)
            {
                return;
            }
            foreach (var playListData in playListDatas)
            {
                playListData.IsProgramCheckPass = ProgramCheckManager.GetInstance().ProgramCheckTask_ScheduleProgram(playListData);
            }

        }

        /// <summary>
        /// Splits programs into Recommended, where width and height both match the device exactly,
        /// and Others, and writes GroupType on each item. With no device, every program falls into
        /// Others. Recommended programs come first, and each group is ordered newest
        /// DesktopUpdatetime first.
        /// </summary>
        public List<PlayListData> SortPlaylist(List<PlayListData> playListDatas, DeviceModel deviceModel)
        {
            if (playListDatas == null)
            {
                return null;
            }

            List<PlayListData> list1 = new List<PlayListData>();
            List<PlayListData> list2 = new List<PlayListData>();
            // Both lists are presized to the input count, the most either can hold, so adding
            // never reallocates.
            list1.Capacity = playListDatas.Count;
            list2.Capacity = playListDatas.Count;

            foreach (var playListData in playListDatas)
            {
                // Example with a 1920x1080 device: A (1920x1080, older), B (1080x1920, newest) and
                // C (1920x1080, newer) sort as C, A, B.
                if (deviceModel != null && ((playListData.Width == deviceModel.Width
                    && playListData.Height == deviceModel.Height)))
                {
                    playListData.GroupType = ProgramGroupEnum.Recommended;
                    list1.Add(playListData);
                }
                else
                {
                    playListData.GroupType = ProgramGroupEnum.Others;
                    list2.Add(playListData);
                }
            }

            //按照节目更新时间降序排序
            list1.Sort((a, b) =>
            {
                // Comparing b to a gives descending order. List.Sort is not stable, so programs
                // with equal update times may swap places.
                var updateTime = b.DesktopUpdatetime.CompareTo(a.DesktopUpdatetime);
                return updateTime;
            });

            list2.Sort((a, b) =>
            {
                var updateTime = b.DesktopUpdatetime.CompareTo(a.DesktopUpdatetime);
                return updateTime;
            });
            
            var list = new List<PlayListData>(list1.Count + list2.Count);
            list.AddRange(list1);
            list.AddRange(list2);

            // An empty input or an all-empty result yields null, which callers treat as "no
            // programs".
            if (list.Count <= 0)
            {
                return null;
            }
            return list;
        }

        /// <summary>
        /// 属性栏是否可编辑
        /// </summary>
        private bool _isPropertyEnable = true;

        /// <summary>
        /// Driven by UpdateIsEnable and disabled whenever publishing is running.
        /// </summary>
        public bool IsPropertyEnable
        {
            get => _isPropertyEnable;
            set
            {
                SetProperty(ref _isPropertyEnable, value);
            }
        }

        /// <summary>
        /// 区域栏是否可编辑
        /// </summary>
        private bool _isAreaEnable = true;

        public bool IsAreaEnable
        {
            get => _isAreaEnable;
            set
            {
                SetProperty(ref _isAreaEnable, value);
            }
        }

        /// <summary>
        /// All four flags become the inverse of IsShowTaskRunning. This overwrites any publish
        /// button state set earlier by the Schedule_* messages: for example, a message disables
        /// publishing, and a later IsShowTaskRunning of false enables it again.
        /// </summary>
        private void UpdateIsEnable()
        {
            IsPropertyEnable = !IsShowTaskRunning ? true : false;
            IsAreaEnable = !IsShowTaskRunning ? true : false;
            IsPublishButtonEnabled = !IsShowTaskRunning ? true : false;
            IsBatchPublishButtonEnabled = !IsShowTaskRunning ? true : false;
            
        }

        /// <summary>
        /// 是否显示任务中控件
        /// </summary>
        private bool _isShowTaskRunning;
        /// <summary>
        /// Calls UpdateIsEnable on every assignment, even when the value does not change, because
        /// the result of SetProperty is ignored.
        /// </summary>
        public bool IsShowTaskRunning
        {
            get => _isShowTaskRunning;
            set
            {
                SetProperty(ref _isShowTaskRunning, value);
                UpdateIsEnable();
            }
        }

        /// <summary>
        /// 发布进度值
        /// </summary>
        private int _publishProgress;
        public int PublishProgress
        {
            get => _publishProgress;
            set
            {
                SetProperty(ref _publishProgress, value);
            }
        }

        /// <summary>
        /// 已完成任务数
        /// </summary>
        private int _completedCount;
        public int CompletedCount
        {
            get => _completedCount;
            set
            {
                SetProperty(ref _completedCount, value);
            }
        }

        /// <summary>
        /// 总任务数
        /// </summary>
        private int _taskCount;
        public int TaskCount
        {
            get => _taskCount;
            set
            {
                SetProperty(ref _taskCount, value);
            }
        }

        /// <summary>
        /// 发布进度文字
        /// </summary>
        public string TaskProgressText
        {
            get
            {
                // 保留任务数判断，确保任务数为0时不显示任何进度信息
                if (_taskCount > 0)
                {
                    // For example, 3 of 5 tasks completed gives "(3/5)".
                    return $"({_completedCount}/{_taskCount})";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 发布中文本（合并静态文案和动态进度）
        /// </summary>
        public string PublishRunningText
        {
            get
            {
                // Computed on each read from the localized template, so the progress handler must
                // raise change notification for it explicitly. With tasks present the progress
                // text fills {0}; otherwise the placeholder is removed. For instance, "Publishing
                // {0}" becomes "Publishing (3/5)" or "Publishing ".
                string staticText = ResourceDictionaryManager.GetResource("TaskCenter_PublishRunning_Static");
                // 保留任务数判断，确保任务数为0时不显示动态文本
                if (!string.IsNullOrEmpty(TaskProgressText))
                {
                    return string.Format(staticText, TaskProgressText);
                }
                // 如果没有计数，只显示静态文本
                return staticText.Replace("{0}", string.Empty);
            }
        }

        /// <summary>
        /// 是否显示成功控件
        /// </summary>
        private bool _isShowTaskSuccess;
        public bool IsShowTaskSuccess
        {
            get => _isShowTaskSuccess;
            set
            {
                SetProperty(ref _isShowTaskSuccess, value);
            }
        }

        /// <summary>
        /// 是否显示错误控件
        /// </summary>
        private bool _isShowTaskError;
        public bool IsShowTaskError
        {
            get => _isShowTaskError;
            set
            {
                SetProperty(ref _isShowTaskError, value);
            }
        }

        /// <summary>
        /// 查看发布任务
        /// </summary>
        public ICommand PublishingTaskCenterClickCommand
        {
            get
            {
                // Each read creates a new command that can always execute.
                return new DelegateCommand<object>(OnPublishingTaskCenterClick, arg => true);
            }
        }

        /// <summary>
        /// Asks the task center, through the message bus, to show its publish-task tab.
        /// </summary>
        public void OnPublishingTaskCenterClick(object obj)
        {
            // 点击正在发布
            MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterShowMessage", TableItemIndex.PublishTask));
        }

        /// <summary>
        /// 查看发布记录
        /// </summary>
        public ICommand PublishErrorTaskCenterClickCommand
        {
            get
            {
                return new DelegateCommand<object>(OnPublishErrorTaskCenterClick, arg => true);
            }
        }

        /// <summary>
        /// Hides the error panel before opening the publish-record tab, so the error is treated as
        /// seen.
        /// </summary>
        public void OnPublishErrorTaskCenterClick(object obj)
        {
            // 点击发布失败
            IsShowTaskError = false;
            MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterShowMessage", TableItemIndex.PublishRecord));
        }

        /// <summary>
        /// 任务组总进度变化事件
        /// </summary>
        private void OnTaskCenter_TaskGroupProgressChanged(object sender, MessageEventArgs message)
        {
            // Only progress for a task group whose name equals the loaded schedule's name is
            // applied; any other payload or name is ignored.
            var taskGroupInfo = message.Data as TaskGroupProgressInfo;
            if (taskGroupInfo != null)
            {
                // 检查是否是当前排期的发布
                if (ScheduleModel?.Name == taskGroupInfo.TaskName)
                {
                    // 更新本地变量
                    PublishProgress = taskGroupInfo.TotalProgress;
                    TaskCount = taskGroupInfo.TaskCount;
                    
                    // At 100% or more, the completed count is forced to the task count, so the
                    // text reads "(5/5)" even if the reported completed count has not caught up.
                    if (taskGroupInfo.TotalProgress >= 100)
                    {
                        
                        CompletedCount = taskGroupInfo.TaskCount;
                    }
                    else
                    {
                        CompletedCount = taskGroupInfo.CompletedCount;

                    }

                    // 通知UI更新进度文本
                    RaisePropertyChanged("TaskProgressText");
                    // Both texts are computed properties without change notification of their own,
                    // so they are raised here after the counts change.
                    RaisePropertyChanged("PublishRunningText");

                    NLogHelper.LogInfo($"任务组总进度更新：{taskGroupInfo.TaskName}，总进度：{taskGroupInfo.TotalProgress}%，任务数：{taskGroupInfo.TaskCount}，已完成：{CompletedCount}");
                }
            }
        }

        /// <summary>
        /// 任务状态变化事件
        /// </summary>
        private void OnTaskCenter_TaskStatusChanged(object sender, MessageEventArgs message)
        {
            // Only messages for tasks named like the loaded schedule are handled; without a loaded
            // schedule, every message is ignored.
            var metadata = message.Data as TaskMetadata;
            if (metadata != null)
            {
                // 只处理当前排期的任务
                if (ScheduleModel == null || ScheduleModel.Name != metadata.TaskName) return;
                
                // 检查是否是任务成功或失败
                bool isCompleted = false;
                  
                // 检查是否有失败
                if (metadata.TaskStatus == CustomTaskStatus.Fail)
                {
                    isCompleted = true;
                }

                // 检查是否正在发布
                var allTasks = PublichTaskManager.GetInstance().GetAllTasks();
                // The running state comes from every task in the manager, not just this message.
                // Any same-named task that is neither Success nor Fail keeps the page in its
                // running state.
                IsShowTaskRunning = allTasks.Any(t =>
                    t.TaskName == ScheduleModel.Name &&
                    t.TaskStatus != CustomTaskStatus.Success &&
                    t.TaskStatus != CustomTaskStatus.Fail);

                // 如果正在发布，只隐藏成功和失败提示
                if (IsShowTaskRunning)
                {
                    IsShowTaskError = false;
                    IsShowTaskSuccess = false;
                    return;
                }

                // With nothing running, a failure shows the error panel, and any other reported
                // status shows the success panel and starts the countdown.
                if (isCompleted)
                {
                    IsShowTaskError = true;
                    IsShowTaskRunning = false;
                    IsShowTaskSuccess = false;
                }
                else
                {
                    IsShowTaskSuccess = true;
                    IsShowTaskRunning = false;
                    IsShowTaskError = false;
                    StartCountdown();
                }
            }
        }

        /// <summary>
        /// 根据任务管理器状态更新发布中的可见性
        /// </summary>
        private void UpdateTaskRunningVisibility()
        {
            // Uses the same rule as the status handler to decide whether anything is still
            // publishing, and always hides the success and error panels.
            var allTasks = PublichTaskManager.GetInstance().GetAllTasks();
            IsShowTaskRunning = allTasks.Any(t =>
                t.TaskName == ScheduleModel?.Name &&
                t.TaskStatus != CustomTaskStatus.Success &&
                t.TaskStatus != CustomTaskStatus.Fail);

            IsShowTaskError = false;
            IsShowTaskSuccess = false;
        }

       
        /// <summary>
        /// 倒计时时间
        /// </summary>
        private int _countdown;
        /// <summary>
        /// Starts at 5 and goes down by one each tick while the success panel is shown.
        /// </summary>
        public int Countdown { get => _countdown; set => SetProperty(ref _countdown, value); }

        /// <summary>
        /// 数字前的字符串
        /// </summary>
        private string _beforeCountdown;
        /// <summary>
        /// The localized text before and after the countdown number, split from the template so the
        /// number can be shown between them.
        /// </summary>
        public string BeforeCountdown { get => _beforeCountdown; set => SetProperty(ref _beforeCountdown, value); }

        /// <summary>
        /// 数字后的字符串
        /// </summary>
        private string _afterCountdown;
        public string AfterCountdown { get => _afterCountdown; set => SetProperty(ref _afterCountdown, value); }

        /// <summary>
        /// 倒计时定时器
        /// </summary>
        private DispatcherTimer _timer;


        /// <summary>
        /// 开始倒计时方法
        /// </summary>
        private void StartCountdown()
        {
            // Stopping any earlier timer first ensures only one countdown runs. The new timer runs
            // on the current thread's dispatcher with a 1-second interval. Ticks take Countdown
            // from 5 down to 0 over five ticks, and the sixth tick, about six seconds in, stops
            // the timer and hides the success panel.
            StopAndDisposeTimer(); // 确保之前的定时器已停止
            Countdown = 5; // 初始倒计时时间
            NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, "计时器：开始启动倒计时流程");

            _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += Timer_Tick;

            // 获取本地化后的国际化字符串（例如："发布成功，{0}秒后回到排期画面"）
            string localizedCountdownString = GetLocalizedCountdownString();

            // 解析国际化字符串，拆分数字前后的字符
            var countdownResult = ExtractNumberAndSurroundingStrings(localizedCountdownString);
            BeforeCountdown = countdownResult.BeforeNumber;
            AfterCountdown = countdownResult.AfterNumber;
            NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：提取倒计时字符串结果 - 数字前: '{countdownResult.BeforeNumber}', 数字后: '{countdownResult.AfterNumber}'");

            _timer.Start();
            NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：已成功启动，开始倒计时，初始值：{Countdown}");
        }

        /// <summary>
        /// 获取本地化后的国际化字符串（辅助方法）
        /// </summary>
        private string GetLocalizedCountdownString()
        {
            // The same resource is read at start and on every tick.
            string resourceKey = "TaskCenter_PublishSuccess_Static";
            return ResourceDictionaryManager.GetResource(resourceKey);
        }

        /// <summary>
        /// 从本地化字符串中提取数字和周围的字符
        /// </summary>
        /// <param name="input">本地化字符串</param>
        /// <returns>提取结果（数字、前后字符）</returns>
        private CountdownResult ExtractNumberAndSurroundingStrings(string input)
        {
            // The lazy first group captures everything before the first {0}, and the second
            // captures the rest. For example, "Done, {0}s left" gives "Done, " and "s left". If
            // there is no placeholder, or a line break stands before it or anywhere after it
            // except at the very end, the match fails and both parts stay null.
            var result = new CountdownResult();

            // 正则表达式：匹配占位符 {0} 之前的字符串（非贪婪匹配）
            // 匹配占位符之后到字符串结尾的所有内容
            var massage = @"^(.*?)\{0\}(.*)$";
            var time = TimeSpan.FromSeconds(1);
            // A one-second match timeout bounds the regex; if it is exceeded, Match throws
            // RegexMatchTimeoutException.
            var regex = new Regex(massage, RegexOptions.None, time);

            var match = regex.Match(input);

            if (match.Success)
            {
                // 数字前的字符（第1个捕获组）
                if (match.Groups.Count >= 2)
                {
                    result.BeforeNumber = match.Groups[1].Value;
                }
                // 数字后的字符（第2个捕获组）
                if (match.Groups.Count >= 3)
                {
                    result.AfterNumber = match.Groups[2].Value;
                }
            }

            return result;
        }

        /// <summary>
        /// 停止并释放计时器资源
        /// </summary>
        private void StopAndDisposeTimer()
        {
            // Stops the timer, detaches the tick handler and drops the reference. It can be called
            // when no timer exists, and only logs in that case.
            if (_timer != null)
            {
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：StopAndDisposeTimer 被调用，当前倒计时值: {Countdown}");
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, "计时器：已释放定时器资源，设置为 null");
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, "计时器：StopAndDisposeTimer 被调用，但定时器为 null，无需处理");
            }
        }

        /// <summary>
        /// 计时器事件处理
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            DateTime tickStart = DateTime.Now;
            NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：Tick 事件触发，当前倒计时值: {Countdown}，时间戳: {tickStart:HH:mm:ss.ffff}");

            // 检查定时器是否仍然有效
            if (_timer == null || !_timer.IsEnabled)
            {
                return;
            }

            //更新倒计时显示
            string localizedCountdownString = GetLocalizedCountdownString();

            // Re-reading the resource on each tick means a changed localized string shows up on
            // the next tick.
            var countdownResult = ExtractNumberAndSurroundingStrings(localizedCountdownString);

            if (Countdown > 0)
            {
                Countdown--;

                BeforeCountdown = countdownResult.BeforeNumber;
                AfterCountdown = countdownResult.AfterNumber;

                double tickDuration = (DateTime.Now - tickStart).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：倒计时减 1，当前值: {Countdown}，更新显示 - BeforeCountdown: '{BeforeCountdown}', AfterCountdown: '{AfterCountdown}'，Tick执行耗时: {tickDuration:F2}ms");
            }
            else
            {
                double tickDuration = (DateTime.Now - tickStart).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, $"计时器：倒计时已归零，准备停止定时器并恢复工具栏显示，Tick执行耗时: {tickDuration:F2}ms");

                // Runs only once Countdown is already 0, so the zero value stays visible for one
                // full interval before the panel hides.
                StopAndDisposeTimer(); // 倒时停止并释放定时器
                IsShowTaskSuccess = false; // 隐藏成功提示面板
                NLogHelper.LogDebug(LogModuleType.SchedulePublishDebug, "计时器：已恢复工具栏显示，倒计时流程完成");
            }
        }

        /// <summary>
        /// 修改发布按钮状态事件
        /// </summary>
        private void OnPublishBtnIsEnableAction(object sender, MessageEventArgs message)
        {
            // Only a bool payload is applied. The value lasts until the next IsShowTaskRunning
            // assignment, which overwrites it.
            if (message.Data is bool data)
            {
                IsPublishButtonEnabled = data;
            }
        }
        
        /// <summary>
        /// 修改批量按钮状态事件
        /// </summary>
        private void OnBatchPublishBtnIsEnableAction(object sender, MessageEventArgs message)
        {
            if (message.Data is bool data)
            {
                // Same rule as the single publish button: only a bool payload is applied, and it
                // is overwritten when IsShowTaskRunning is next set.
                IsBatchPublishButtonEnabled = data;
            }
        }
        
        /// <summary>
        /// 发布按钮是否可用
        /// </summary>
        private bool _isPublishButtonEnabled;
        public bool IsPublishButtonEnabled
        {
            get => _isPublishButtonEnabled;
            set
            {
                SetProperty(ref _isPublishButtonEnabled, value);
            }
        }
        
        /// <summary>
        /// 批量发布按钮是否可用
        /// </summary>
        private bool _isBatchPublishButtonEnabled;
        public bool IsBatchPublishButtonEnabled
        {
            get => _isBatchPublishButtonEnabled;
            set
            {
                SetProperty(ref _isBatchPublishButtonEnabled, value);
            }
        }

        /// <summary>
        /// Saving only records a tracking event and shows a success toast; relations are already
        /// saved as they are added. A missing device or schedule is sent as an empty string.
        /// </summary>
        public ICommand SaveCommand => new DelegateCommand<object>(OnSave, args => true);
        
        private void OnSave(object obj)
        {
            string terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.PC);
            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.GenerateSchedule, () =>
            {
                return TrackingPointBuilder.BuildGenerateScheduleProperties(
                       terminalType,
                       DeviceModel?.Sn ?? "",
                       ScheduleModel?.Name ?? "",
                       true,
                       "",
                       "");
            });
            
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Schedule_SaveSuccess"), ResultType.Success);
        }

        /// <summary>
        /// Created once on first read and then reused, unlike the other command properties, which
        /// build a new command on each read.
        /// </summary>
        private ICommand publishCommand;
        public ICommand PublishCommand
        {
            get
            {
                if(publishCommand == null)
                {
                    publishCommand = new DelegateCommand<object>(OnPublishCommand);
                }
                return publishCommand;
            }
        }


        private ICommand batchPublishCommand;
        public ICommand BatchPublishCommand
        {
            get
            {
                if (batchPublishCommand == null)
                {
                    batchPublishCommand = new DelegateCommand<object>(OnBatchPublishCommand);
                }
                return batchPublishCommand;
            }
        }
        
        private void OnPublishCommand(object obj)
        {
            // Publishing needs a selected tree item with a device and a loaded schedule; if any is
            // missing, the click does nothing.
            if (SelectedTreeItemModel == null)
            {
                return;
            }
            var device = SelectedTreeItemModel?.DeviceModel;
            if (device == null)
            {
                return;
            }
            if (ScheduleModel == null)
            {
                return;
            }

            // A device in password-error or sign-error status goes to the login callback instead
            // of publishing; if no callback is set, only the log line records that.
            if (device.Status == DeviceStatus.PasswordError || device.Status == DeviceStatus.SignError)
            {
                NLogHelper.LogInfo($"LoginAction == null?{LoginAction == null}");
                LoginAction?.Invoke();
                return;
            }

            // Each publish gets a new task id, and the schedule is handed to the shared publisher
            // together with the device.
            string taskId = Guid.NewGuid().ToString();
            // 全局排期发布器
            Publish.StartPublish(device, ScheduleModel, taskId);
        }

        private void OnBatchPublishCommand(object obj)
        {
            if (SelectedTreeItemModel == null)
            {
                return;
            }
            var device = SelectedTreeItemModel?.DeviceModel;
            if (device == null || ScheduleModel == null)
            {
                return;
            }
            

            // The batch window is modal and owned by the main window. Its Closed handler is
            // attached to each new window, so the toast callback runs once for each close.
            Window view = new BatchPublishWindow(device, ScheduleModel);

            view.Owner = Application.Current.MainWindow;
            view.Closed += BatchPublishWindow_Close;
            view.ShowDialog();


               
        }


        /// <summary>
        /// 批量发布界面关闭的时候
        /// 调用外层提供的接口，主要是弹出Toast
        /// </summary>
        public Action PopupPublishAction { get; set; }
        /// <summary>
        /// Runs after the batch window closes. It does nothing if the outer page set no
        /// PopupPublishAction.
        /// </summary>
        private void BatchPublishWindow_Close(object sender, EventArgs e)
        {
            PopupPublishAction?.Invoke();
        }

        /// <summary>
        /// 用于存储字符串中提取出的数字及其前后字符的结构
        /// </summary>
        public class CountdownResult
        {
            public int Number { get; set; } // 提取的数字
            /// <summary>
            /// Both strings stay null when the template does not match, and StartCountdown copies
            /// them as they are.
            /// </summary>
            public string BeforeNumber { get; set; } // 数字前的字符
            public string AfterNumber { get; set; } // 数字后的字符
        }
        #endregion
    }
}
