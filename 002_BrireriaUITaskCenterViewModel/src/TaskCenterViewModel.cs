/*
 * Drives a task list popup: it takes the live task collection from an AbstractTaskManager and
 * exposes four sorted, filtered views of it (all, running, completed, failed), plus commands that
 * cancel, retry or remove tasks through that manager. It hooks each task's PropertyChanged weakly
 * and refreshes all four views whenever a TaskStatus changes, so tasks move between tabs.
 * CurrentTab picks the view the bulk commands act on and whether the clear button shows, and a
 * message keyed by the given prefix can switch tabs without recording a tab click. When SetPop has
 * supplied the hosting popup, a cancel confirmation keeps it open behind the dialog.
 */
using Base.MessageCenter;
using Brireria.Base.Uitls.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Brireria.Core.TaskCenter;
using Brireria.Base.Utils.Helper;
using System.Windows.Threading;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.Base.Utils.Models;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.UI.TaskCenter.ViewModel
{
    public class TaskCenterViewModel : ViewModelBase
    {
        /// <summary>
        /// Log tags that let popup-state traces and cancel traces be picked out of the log.
        /// </summary>
        private const string PopupTracePrefix = "[TaskCenterPopupTrace]";
        private const string CancelTracePrefix = "[PublishCancelTrace]";

        /// <summary>
        /// Index of the selected tab, read everywhere as a TableItemIndex; it starts at 0.
        /// </summary>
        private int _currentTab = 0;
        /// <summary>
        /// True only while a tab switch comes from a message, so the CurrentTab setter does not
        /// record it as a user click.
        /// </summary>
        private bool _suppressTabClickTracking = false;

        /// <summary>
        /// Hosting popup handed over by SetPop; it stays null until then, and every use checks for
        /// that.
        /// </summary>
        private System.Windows.Controls.Primitives.Popup _popup;

        /// <summary>
        /// Shared with the task manager: this class never adds to it, it only watches its changes,
        /// and all four views read from it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TaskMetadata> AllTasks { get; }
        /// <summary>
        /// Each view comes from its own CollectionViewSource over AllTasks, so a filter set on one
        /// applies to that view alone; all four sort by TaskTime, newest first.
        /// </summary>
        public ICollectionView AllTasksView { get; }
        public ICollectionView RunningTasksView { get; }
        public ICollectionView CompletedTasksView { get; }
        public ICollectionView FailedTasksView { get; }

        public int CurrentTab
        {
            set
            {
                // SetProperty's result gates the side effects, so setting the same tab again
                // neither re-raises the button visibility nor records a second click.
                if (SetProperty(ref _currentTab, value))
                {
                    // The clear button's visibility is computed from CurrentTab, so bindings have
                    // to re-read it after every change.
                    RaisePropertyChanged(nameof(ClearCompletedButtonVisibility));
                    if (!_suppressTabClickTracking)
                    {
                        TrackTabClick((TableItemIndex)value);
                    }
                }
            }
            get => _currentTab;
        }
        public void SetPop(System.Windows.Controls.Primitives.Popup popup)
        {
            _popup = popup;
            LogTaskCenterPopupState("SetPop");
        }
        /// <summary>
        /// Writes one info line with the popup's IsOpen and StaysOpen under the given context, or
        /// popup=null when no popup is set.
        /// </summary>
        private void LogTaskCenterPopupState(string context)
        {
            if (_popup == null)
            {
                Base.Log.NLogHelper.LogInfo($"{PopupTracePrefix} publishVM {context} | popup=null");
                return;
            }
            Base.Log.NLogHelper.LogInfo($"{PopupTracePrefix} publishVM {context} | IsOpen={_popup.IsOpen} StaysOpen={_popup.StaysOpen}");
        }
        /// <summary>
        /// 任务来源：发布任务中心，或下载中心（日志等下载任务）
        /// </summary>
        private readonly AbstractTaskManager _taskManager;

        /// <summary>
        /// 切换Tab的消息键；下载中心与其任务管理器的消息一样加 "DownLoad" 前缀
        /// </summary>
        private readonly string _switchTabMessage;

        /// <summary>
        /// 构造函数
        /// </summary>
        public TaskCenterViewModel() : this(PublichTaskManager.GetInstance(), "")
        {
        }

        /// <summary>
        /// The message key is the prefix followed by TaskCenterSwitchTabMessage, so the
        /// parameterless constructor's empty prefix gives plain TaskCenterSwitchTabMessage.
        /// </summary>
        public TaskCenterViewModel(AbstractTaskManager taskManager, string messagePrefix)
        {
            _taskManager = taskManager;
            _switchTabMessage = messagePrefix + "TaskCenterSwitchTabMessage";
            //内部实际任务基础数据栈，负责维护底层数据源
            AllTasks = _taskManager.GetAllTasks();
            // Subscribed before the existing tasks are hooked, so tasks added later are hooked by
            // AllTasks_CollectionChanged and tasks already present by OnAllTasksCollectionBind.
            AllTasks.CollectionChanged += AllTasks_CollectionChanged;

            //以下各视图对象为顶层视图，可根据需求设置大量过滤与排序
            //1.全部Tab视图
            AllTasksView = new CollectionViewSource { Source = AllTasks }.View;
            AllTasksView.SortDescriptions.Add(new SortDescription("TaskTime", ListSortDirection.Descending));
            //2.正在进行中Tab视图
            RunningTasksView = new CollectionViewSource { Source = AllTasks }.View;
            RunningTasksView.SortDescriptions.Add(new SortDescription("TaskTime", ListSortDirection.Descending));

            CompletedTasksView = new CollectionViewSource { Source = AllTasks }.View;
            CompletedTasksView.SortDescriptions.Add(new SortDescription("TaskTime", ListSortDirection.Descending));


            //3.失败Tab视图
            FailedTasksView = new CollectionViewSource { Source = AllTasks }.View;
            FailedTasksView.SortDescriptions.Add(new SortDescription("TaskTime", ListSortDirection.Descending));

            // The running tab takes Ready, Prepare, Running, Paused and TModelMounting; Complete
            // goes to the completed tab, Error to the failed tab, and the all tab has no filter.
            RunningTasksView.Filter = item => item is TaskMetadata task && (task.TaskStatus == CustomTaskStatus.Ready || task.TaskStatus == CustomTaskStatus.Prepare || task.TaskStatus == CustomTaskStatus.Running || task.TaskStatus == CustomTaskStatus.Paused || task.TaskStatus == CustomTaskStatus.TModelMounting);
            CompletedTasksView.Filter = item => item is TaskMetadata task && task.TaskStatus == CustomTaskStatus.Complete;
            FailedTasksView.Filter = item => item is TaskMetadata task && task.TaskStatus == CustomTaskStatus.Error;
            // The executors report their working phases (transcoding, transferring, downloading) as statuses of
            // their own: a task in one is running as well, so it shows here and cancel-all reaches it.
            var statusFilter = RunningTasksView.Filter;
            RunningTasksView.Filter = item => statusFilter(item) || item is TaskMetadata { IsInWorkingPhase: true };

            // Tasks already in the collection raised no CollectionChanged, so they are hooked
            // here.
            OnAllTasksCollectionBind();

            //消息订阅
            MessageCenter.Instance.Subscribe(_switchTabMessage, OnTaskCenterSwitchTabAction);
        }
        ~TaskCenterViewModel()
        {
            // Removes the subscription under the same key and handler it was added with.
            MessageCenter.Instance.Unsubscribe(_switchTabMessage, OnTaskCenterSwitchTabAction);
        }
        private void OnTaskCenterSwitchTabAction(object sender, MessageEventArgs message)
        {
            // Messages whose data is not a TableItemIndex are ignored and leave the tab as it is.
            if (message.Data is not TableItemIndex tableIndex) return;
            _suppressTabClickTracking = true;
            // The finally resets the flag even if the setter throws, so later user clicks are
            // still tracked.
            try
            {
                if (tableIndex == TableItemIndex.All)
                {
                    // 新任务默认进入"进行中"Tab（FIFO 提交，用户首次体验最自然）；若进行中无任务则回落到"全部"。
                    // 只影响 CurrentTab，RunningTasksView / CompletedTasksView 仍展示全量数据，不改动任何过滤逻辑。
                    int runningCount = RunningTasksView?.Cast<TaskMetadata>().Count() ?? 0;
                    if (runningCount > 0)
                    {
                        CurrentTab = (int)TableItemIndex.Running;
                    }
                    else
                    {
                        CurrentTab = (int)TableItemIndex.All;
                    }
                }
                else
                {
                    CurrentTab = (int)tableIndex;
                }
            }
            finally
            {
                _suppressTabClickTracking = false;
            }

            // Refreshes after the switch so the chosen tab shows current filter results.
            RefreshAllView();
        }

        /// <summary>
        /// WeakEventManager keeps no strong reference from a task to this view model, so a task
        /// that outlives the view does not keep it alive.
        /// </summary>
        private void OnAllTasksCollectionBind()
        {
            foreach (var item in AllTasks)
            {
                WeakEventManager<TaskMetadata, PropertyChangedEventArgs>.AddHandler(item, nameof(TaskMetadata.PropertyChanged), Task_PropertyChanged);
            }
        }
        /// <summary>
        /// Keeps the hooks in step with the collection: added tasks get the handler and removed
        /// ones lose it; a Replace fills both lists and runs both branches, while a Reset carries
        /// neither and changes nothing.
        /// </summary>
        private void AllTasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // 处理新增项
            if (e.NewItems != null)
            {
                foreach (TaskMetadata newItem in e.NewItems)
                {
                    WeakEventManager<TaskMetadata, PropertyChangedEventArgs>.AddHandler(newItem, nameof(TaskMetadata.PropertyChanged), Task_PropertyChanged);
                }
            }

            // 处理移除项
            if (e.OldItems != null)
            {
                foreach (TaskMetadata oldItem in e.OldItems)
                {
                    WeakEventManager<TaskMetadata, PropertyChangedEventArgs>.RemoveHandler(oldItem, nameof(TaskMetadata.PropertyChanged), Task_PropertyChanged);
                }
            }
        }

        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a TaskStatus change refreshes the views; changes to other properties, such as
            // Progress, do not.
            if (e.PropertyName == nameof(TaskMetadata.TaskStatus))
            {
                if (sender is TaskMetadata task)
                {
                    Base.Log.NLogHelper.LogDebug($"Task_PropertyChanged 任务{task.TaskId} 当前任务状态{task.TaskStatus}");
                }
                // Filters are not re-run when an item's property changes, so without this refresh
                // a finished task would stay in the running tab.
                RefreshAllView();
            }
        }
        /// <summary>
        /// Every view is refreshed, not only the visible tab, so each tab is current when the user
        /// switches to it.
        /// </summary>
        private void RefreshAllView()
        {
            AllTasksView.Refresh();
            RunningTasksView.Refresh();
            CompletedTasksView.Refresh();
            FailedTasksView.Refresh();
        }
        /// <summary>
        /// 删除单个任务的命令
        /// </summary>
        public ICommand DeleteTaskCommand
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance; the other commands below follow the same pattern.
                if (_deleteTaskCommand == null)
                {
                    _deleteTaskCommand = new DelegateCommand<object>(OnDeleteTaskCommand);
                }
                return _deleteTaskCommand;
            }
        }
        private ICommand _deleteTaskCommand;

        /// <summary>
        /// 取消单个任务的命令
        /// </summary>
        public ICommand CancelTaskCommand
        {
            get
            {
                if (_cancelTaskCommand == null)
                {
                    _cancelTaskCommand = new DelegateCommand<object>(OnCancelTaskCommand);
                }
                return _cancelTaskCommand;
            }
        }
        private ICommand _cancelTaskCommand;

        /// <summary>
        /// 重试任务的命令
        /// </summary>
        public ICommand RetryTaskCommand
        {
            get
            {
                if (_retryTaskCommand == null)
                {
                    _retryTaskCommand = new DelegateCommand<object>(OnRetryTaskCommand);
                }
                return _retryTaskCommand;
            }
        }
        private ICommand _retryTaskCommand;

        /// <summary>
        /// 清空所有已完成任务的命令
        /// </summary>
        public ICommand ClearAllCompleteCommand
        {
            get
            {
                if (_clearAllCompleteCommand == null)
                {
                    _clearAllCompleteCommand = new DelegateCommand<object>(OnClearAllCompleteCommand);
                }
                return _clearAllCompleteCommand;
            }
        }
        private ICommand _clearAllCompleteCommand;

        /// <summary>
        /// 取消所有进行中任务命令
        /// </summary>
        public ICommand CancelAllTaskCommand
        {
            get
            {
                if (_cancelAllTaskCommand == null)
                {
                    _cancelAllTaskCommand = new DelegateCommand<object>(OnCancelAllTask);
                }
                return _cancelAllTaskCommand;
            }
        }
        private ICommand _cancelAllTaskCommand;

        /// <summary>
        /// Cancels every task that passes the running filter, with no confirmation; on the all tab
        /// it still uses RunningTasksView, so completed and failed tasks are untouched, and any
        /// other tab only logs and skips.
        /// </summary>
        private void OnCancelAllTask(object obj)
        {
            // This count goes only into the log, to match the click against what the view held.
            int runningViewCount = RunningTasksView?.Cast<TaskMetadata>().Count() ?? 0;
            Base.Log.NLogHelper.LogInfo(
                $"{CancelTracePrefix} OnCancelAllTask click, currentTab={CurrentTab}({(TableItemIndex)CurrentTab}) runningViewCount={runningViewCount}");
            if (CurrentTab == (int)TableItemIndex.Running || CurrentTab == (int)TableItemIndex.All)
            {
                // The tracked event says which of the two tabs the click came from.
                TrackTaskCentre(
                    CurrentTab == (int)TableItemIndex.Running
                        ? TaskCentreOperationType.TaskCentreCancelAllRunningTabButtonClick
                        : TaskCentreOperationType.TaskCentreCancelAllAllTabButtonClick);
                CancelAllCompleteFromView(RunningTasksView);
                return;
            }

            Base.Log.NLogHelper.LogInfo($"{CancelTracePrefix} OnCancelAllTask skipped: tab not Running/All, currentTab={CurrentTab}");
        }

        /// <summary>
        /// 重试所有失败任务命令
        /// </summary>
        public ICommand RetryAllTaskCommand
        {
            get
            {
                if (_retryAllTaskCommand == null)
                {
                    _retryAllTaskCommand = new DelegateCommand<object>(OnRetryAllTask);
                }
                return _retryAllTaskCommand;
            }
        }
        private ICommand _retryAllTaskCommand;

        private void OnRetryAllTask(object obj)
        {
            // On the failed or all tab this retries every task in FailedTasksView; on any other
            // tab nothing is retried and no event is recorded.
            if (CurrentTab == (int)TableItemIndex.Failed || CurrentTab == (int)TableItemIndex.All)
            {
                TrackTaskCentre(
                    CurrentTab == (int)TableItemIndex.Failed
                        ? TaskCentreOperationType.TaskCentreRetryAllFailTabButtonClick
                        : TaskCentreOperationType.TaskCentreRetryAllAllTabButtonClick);
                RetryAllCompleteFromView(FailedTasksView);
            }
        }

        /// <summary>
        /// 清空所有失败任务命令
        /// </summary>
        public ICommand DeleteAllTaskCommand
        {
            get
            {
                if (_deleteAllTaskCommand == null)
                {
                    _deleteAllTaskCommand = new DelegateCommand<object>(OnDeleteAllTask);
                }
                return _deleteAllTaskCommand;
            }
        }
        private ICommand _deleteAllTaskCommand;

        private void OnDeleteAllTask(object obj)
        {
            // Each tab clears from its own view, but ClearAllCompleteFromView keeps only Complete
            // and Error tasks, so running tasks survive on the all tab; the running tab has no
            // branch and does nothing.
            if (CurrentTab == (int)TableItemIndex.Failed)
            {
                TrackTaskCentre(TaskCentreOperationType.TaskCentreDeleteAllFailTabButtonClick);
                ClearAllCompleteFromView(FailedTasksView);
            }
            else if (CurrentTab == (int)TableItemIndex.Completed)
            {
                TrackTaskCentre(TaskCentreOperationType.TaskCentreDeleteAllCompleteTabButtonClick);
                ClearAllCompleteFromView(CompletedTasksView);
            }
            else if (CurrentTab == (int)TableItemIndex.All)
            {
                TrackTaskCentre(TaskCentreOperationType.TaskCentreDeleteAllAllTabButtonClick);
                ClearAllCompleteFromView(AllTasksView);
            }
        }
        /// <summary>
        /// 删除单个任务的执行逻辑
        /// </summary>
        /// <param name="parameter"></param>
        private void OnDeleteTaskCommand(object parameter)
        {
            // A parameter that is not a TaskMetadata is ignored, and no event is recorded for it.
            if (parameter is not TaskMetadata task)
            {
                return;
            }
            TrackTaskCentre(TaskCentreOperationType.TaskCentreDeleteSingleButtonClick);
            // Removal goes straight to the manager with no confirmation; the views update through
            // the collection they share with it.
            _taskManager.RemoveTask(task);
        }
        /// <summary>
        /// 取消单个任务执行逻辑
        /// </summary>
        /// <param name="parameter"></param>
        private void OnCancelTaskCommand(object parameter)
        {
            var task = parameter as TaskMetadata;
            // The task is cancelled only if the dialog's confirm callback runs; cancelling the
            // dialog leaves the task alone.
            if (task == null)
            {
                Base.Log.NLogHelper.LogInfo($"{CancelTracePrefix} OnCancelTaskCommand ignored: parameter is not TaskMetadata");
                return;
            }
            Base.Log.NLogHelper.LogInfo(
                $"{CancelTracePrefix} OnCancelTaskCommand show confirm, taskId={task.TaskId} name={task.TaskName} " +
                $"status={task.TaskStatus} progress={task.Progress} isExecuting={task.IsExecuting}");
            // The resource text is used as a format string with the task name as argument 0.
            var dialogContent = string.Format(ResourceDictionaryManager.GetResource("TaskCenter_CancelConfirmTip"), task.TaskName);
            ShowCallBackDialog(DialogType.General, dialogContent, "", ResourceDictionaryManager.GetResource("Confirm"), () =>
            {
                // The status is logged again on confirm because time passes while the dialog is
                // open.
                Base.Log.NLogHelper.LogInfo(
                    $"{CancelTracePrefix} OnCancelTaskCommand confirmed, taskId={task.TaskId} status={task.TaskStatus} " +
                    $"progress={task.Progress} isExecuting={task.IsExecuting}");
                _taskManager.CancelTask(task);
            });
        }
        /// <summary>
        /// 重试任务执行逻辑
        /// </summary>
        /// <param name="parameter"></param>
        private void OnRetryTaskCommand(object parameter)
        {
            // Retries a single task without confirmation or tracking; any non-task parameter is
            // ignored.
            if (parameter is not TaskMetadata task) { return; }
            _taskManager.RetryTask(task);
        }
        private void OnClearAllCompleteCommand(object parameter)
        {
            // Acts on the all view whatever tab is current, and records the all-tab delete event.
            TrackTaskCentre(TaskCentreOperationType.TaskCentreDeleteAllAllTabButtonClick);
            ClearAllCompleteFromView(AllTasksView);
        }

        /// <summary>
        /// 通用弹窗的公共调用方法
        /// </summary>
        /// <param name="type"></param>
        /// <param name="contentText"></param>
        /// <param name="contentTip"></param>
        /// <param name="rightButtonText"></param>
        /// <param name="confirmCallback"></param>
        private void ShowCallBackDialog(DialogType type, string contentText, string contentTip, string rightButtonText, Action confirmCallback)
        {
            // Shows a confirmation dialog whose confirm button runs confirmCallback; the cancel
            // and confirm paths both set the popup's StaysOpen back to false, and only confirm
            // runs the callback.
            LogTaskCenterPopupState("ShowCallBackDialog enter");
            if (_popup != null)
            {
                // A Popup with StaysOpen false closes when the user clicks outside it, so it is
                // pinned while the dialog is in front.
                _popup.StaysOpen = true;
            }
            LogTaskCenterPopupState("ShowCallBackDialog after StaysOpen=true");

            var dialog = new DialogWindow(true);
            // The dialog is configured through the view model found in its DataContext.
            DialogBoxViewModel dialogBoxViewModel = (DialogBoxViewModel)dialog.DataContext;

            // 设置弹窗属性
            dialogBoxViewModel.SetDialogType(type);
            dialogBoxViewModel.Content = contentText;
            dialogBoxViewModel.ContentTip = contentTip;
            dialogBoxViewModel.TipsVisibility = System.Windows.Visibility.Visible;
            dialogBoxViewModel.RightButtomText = rightButtonText;

            // 动态设置回调
            dialogBoxViewModel.CancelCallback = () =>
            {
                if (_popup != null)
                {
                    _popup.StaysOpen = false;
                }
                LogTaskCenterPopupState("ShowCallBackDialog CancelCallback");
            };
            dialogBoxViewModel.ConfirmCallback = () =>
            {
                if (_popup != null)
                {
                    _popup.StaysOpen = false;
                }
                LogTaskCenterPopupState("ShowCallBackDialog ConfirmCallback");
                confirmCallback();
            };

            // Both callbacks are set before Show, so they are in place however soon the user
            // answers.
            dialog.Show();
        }

        /// <summary>
        /// 删除所有已完成任务（即当前tab视图所有任务的操作）
        /// </summary>
        /// <param name="colView"></param>
        private void ClearAllCompleteFromView(ICollectionView colView)
        {
            // Candidates are gathered into a list first and removed afterwards, so the view is not
            // being enumerated while the manager removes tasks; example: a view holding Running,
            // Complete and Error tasks yields the Complete and Error ones, and the Running task
            // stays.
            List<TaskMetadata> needClearTask = new List<TaskMetadata>();
            foreach (TaskMetadata task in colView.OfType<TaskMetadata>())
            {
                if (task.TaskStatus == CustomTaskStatus.Error || task.TaskStatus == CustomTaskStatus.Complete)
                {
                    needClearTask.Add(task);
                }
            }
            foreach (var task in needClearTask)
            {
                _taskManager.RemoveTask(task);
            }
        }
        /// <summary>
        /// 重试所有任务（tab视图中所有任务的触发操作）
        /// </summary>
        /// <param name="colView"></param>
        private void RetryAllCompleteFromView(ICollectionView colView)
        {
            // Only Error tasks are retried, and ToList takes them as a list first so the view is
            // not enumerated while the retries run.
            colView.OfType<TaskMetadata>().Where(x => x.TaskStatus == CustomTaskStatus.Error).ToList().ForEach(x =>
            {
                _taskManager.RetryTask(x);
            });
        }
        /// <summary>
        /// 取消所有任务（tab视图中所有任务的触发操作）
        /// </summary>
        /// <param name="colView"></param>
        private void CancelAllCompleteFromView(ICollectionView colView)
        {
            // Every task in the passed view is cancelled whatever its status; they are taken as a
            // list first so the view is not enumerated while the cancellations run.
            var runningTasks = colView.OfType<TaskMetadata>().ToList();
            // Logs each task's id, status and IsExecuting before any is cancelled.
            Base.Log.NLogHelper.LogInfo(
                $"{CancelTracePrefix} CancelAllCompleteFromView count={runningTasks.Count} " +
                $"ids=[{string.Join(",", runningTasks.Select(t => $"{t.TaskId}:{t.TaskStatus}:exec={t.IsExecuting}"))}]");
            runningTasks.ForEach(x =>
            {
                _taskManager.CancelTask(x);
            });
        }

        /// <summary>
        /// 清空按钮可见性控制   1. tab视图仅在全部、失败或者已完成的时候可见 2.正在进行中的tab等视图不可见
        /// </summary>
        public Visibility ClearCompletedButtonVisibility
        {
            get
            {
                // Example: the running tab gives Collapsed; all, failed and completed give
                // Visible, and any other value also gives Collapsed.
                TableItemIndex item = (TableItemIndex)CurrentTab;
                switch (item)
                {
                    case TableItemIndex.All:
                    case TableItemIndex.Failed:
                    case TableItemIndex.Completed:
                        return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public static void TrackViewPublishCenter()
        {
            // Static, so callers can record the popup being viewed or its button clicked without
            // an instance.
            TrackTaskCentre(TaskCentreOperationType.TaskCentreView);
        }
        public static void TrackClickPublishCenter()
        {
            TrackTaskCentre(TaskCentreOperationType.TaskCentreButtonClick);
        }
        private static void TrackTaskCentre(TaskCentreOperationType operationType)
        {
            // The properties are handed over as a lambda that creates a fresh, empty
            // TaskCentreProperties; none are filled in here.
            Base.TrackingPoint.TrackingPointManager.Instance.TryTrackTaskCentre(
                operationType,
                () => new Base.TrackingPoint.Models.Properties.TaskCentreProperties());
        }

        private static void TrackTabClick(TableItemIndex tab)
        {
            // The nullable cast in the first arm sets the type of the whole switch, so a tab with
            // no mapped event yields null and records nothing.
            var operationType = tab switch
            {
                TableItemIndex.All => (TaskCentreOperationType?)TaskCentreOperationType.TaskCentreTabAllButtonClick,
                TableItemIndex.Running => TaskCentreOperationType.TaskCentreTabRunningButtonClick,
                TableItemIndex.Failed => TaskCentreOperationType.TaskCentreTabFailButtonClick,
                TableItemIndex.Completed => TaskCentreOperationType.TaskCentreTabCompleteButtonClick,
                _ => null
            };

            if (operationType.HasValue)
            {
                TrackTaskCentre(operationType.Value);
            }
        }
    }
}
