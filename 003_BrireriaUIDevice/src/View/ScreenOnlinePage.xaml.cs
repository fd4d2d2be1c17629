/*
 * Hosts a sidebar Frame whose page the view model chooses, plus a task-center popup anchored to
 * the TaskCenter button and created only on first use. Message-center messages, the button and a
 * PlayListService event drive the popup, while a tip badge shows the last task outcome and is
 * saved to a preference file so it survives restarts. Opening and closing run through a one-shot
 * flag, _shouldTogglePopup, which the mouse-down handler or a message handler sets and
 * ShowTaskCenter consumes. The popup's child is swapped between a publish-task window and a
 * download-task window. Dispose detaches every subscription and tears the popup down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using BLL.Program;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.Helper;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.TaskCenter.View;
using Brireria.UI.TaskCenter.ViewModel;

namespace Brireria.UI.Device.View
{
    /// <summary>
    /// Interaction logic for ScreenOnlinePage.xaml
    /// </summary>
    public partial class ScreenControls : LifecyclePage, IDisposable
    {
        /// <summary>
        /// Preference key for the tip state string. InitTaskTip reads it and every
        /// UpdateTaskCenterTip call writes it.
        /// </summary>
        public const string ConfigKey_TaskCenterTip = "TaskCenter_Tip";
        /// <summary>
        /// Stays null until EnsureTaskCenterPopupCreated runs, and is null again after Dispose, so
        /// callers check it first.
        /// </summary>
        public Popup PopupWindow { get; private set; }
        public TaskCenterTipType TipType { get; set; } = TaskCenterTipType.GrayNone;
        /// <summary>
        /// Set on the button's preview mouse-down so Window_PreviewMouseLeftButtonDown does not
        /// treat the same press as an outside click. ShowTaskCenter or the popup's Closed event
        /// clears it.
        /// </summary>
        private bool _isButtonClicking;
        /// <summary>
        /// One-shot request read by ShowTaskCenter. When true, IsOpen is flipped and the flag
        /// reset; when false, ShowTaskCenter only refreshes content and the badge.
        /// </summary>
        private bool _shouldTogglePopup;
        /// <summary>
        /// Kept as a field so Dispose can remove the same delegate instance from the
        /// PlayListService event.
        /// </summary>
        private readonly Action _navigateToProgramHandler;
        private bool _disposed;
        /// <summary>
        /// Publish-task content, created together with the popup. ShowPublishTasks puts it back as
        /// the popup child.
        /// </summary>
        private TaskCenterWindow? _taskCenterWindow;
        /// <summary>
        /// 下载中心的任务（日志等），在同一弹窗中替换发布任务显示
        /// </summary>
        private TaskCenterWindow? _downloadTaskCenterWindow;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ScreenControls()
        {
            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenControls ctor begin");
            InitializeComponent();
            // The view model calls this to show a sidebar page. A null page is ignored, and so is
            // the page already shown, so the Frame is not navigated again to the same content.
            DataContext = new ScreenOnlinePageViewModel(page =>
            {
                if (page == null)
                    return;

                if (ControlTabFrame.Content == page)
                {
                    NLogHelper.LogInfo(LogModuleType.UI,
                        $"[PerfTiming] ScreenControls skip duplicate ControlTabFrame.Navigate pageType={page.GetType().Name}");
                    return;
                }

                NavigateAndClearControlTabFrameJournal(page);
            });
            // Each subscription here and the PlayListService handler below is removed in Dispose.
            MessageCenter.Instance.Subscribe("TaskCenterShowMessage", OnTaskCenterShowAction);
            MessageCenter.Instance.Subscribe("DownLoadTaskCenterShowMessage", OnDownLoadTaskCenterShowAction);
            MessageCenter.Instance.Subscribe("TaskCenterTipMessage", OnTaskCenterTipAction);
            // Restores the saved badge before the page is shown.
            InitTaskTip();

            _navigateToProgramHandler = NavigateToProgram;
            Brireria.Base.Utils.Models.NormalSingleton<PlayListService>.Instance.NavigateToProgram += _navigateToProgramHandler;
            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenControls ctor end");
        }

        private void NavigateToProgram()
        {
            // Dispatcher.Invoke runs the switch on this page's UI thread and blocks the caller
            // until it finishes. Only the program tab is left checked, then UCTerminalManage runs.
            Dispatcher.Invoke(() =>
            {
                if (DataContext is ScreenOnlinePageViewModel vm)
                {
                    vm.ProgramBtnCheck = true;
                    vm.ScheduleBtnCheck = false;
                    vm.SettingsBtnCheck = false;
                    vm.MonitoringBtnCheck = false;
                    vm.ProtocolDebuggingCheck = false;
                    vm.RealTimeDebuggingCheck = false;
                    vm.UCTerminalManage.Execute(null);
                }
            });
        }

        /// <summary>
        /// 清空 Frame 的回退历史，防止侧边栏历史标签页累积。
        /// </summary>
        private void ClearControlTabFrameJournal()
        {
            // Removes back entries one at a time until the journal is empty.
            while (ControlTabFrame.CanGoBack)
                ControlTabFrame.RemoveBackEntry();
        }

        /// <summary>
        /// ViewModel 侧栏标签切换：在 Navigated 之后清空回退栈，避免新页仍保留上一页 Source。
        /// </summary>
        private void NavigateAndClearControlTabFrameJournal(object page)
        {
            // The handler removes itself on first use, so it fires once per call. The journal is
            // cleared in Navigated, not right after Navigate, because Navigate completes
            // asynchronously and the previous page only enters the back stack when navigation
            // finishes.
            NavigatedEventHandler? navigatedHandler = null;
            navigatedHandler = (_, _) =>
            {
                ControlTabFrame.Navigated -= navigatedHandler;
                ClearControlTabFrameJournal();
            };
            ControlTabFrame.Navigated += navigatedHandler;
            ControlTabFrame.Navigate(page);
        }

        public void Dispose()
        {
            // Makes repeated calls no-ops. The flag also stops EnsureTaskCenterPopupCreated from
            // building a new popup after disposal.
            if (_disposed)
                return;
            _disposed = true;
            Brireria.Base.Utils.Models.NormalSingleton<PlayListService>.Instance.NavigateToProgram -= _navigateToProgramHandler;
            MessageCenter.Instance.Unsubscribe("TaskCenterShowMessage", OnTaskCenterShowAction);
            MessageCenter.Instance.Unsubscribe("DownLoadTaskCenterShowMessage", OnDownLoadTaskCenterShowAction);
            MessageCenter.Instance.Unsubscribe("TaskCenterTipMessage", OnTaskCenterTipAction);
            // The download window may not be the current popup child, so it is detached on its
            // own.
            if (_downloadTaskCenterWindow != null)
                _downloadTaskCenterWindow.CloseRequested -= CloseButton_Click;

            // The current child may be either the publish window or the download window.
            if (PopupWindow?.Child is TaskCenterWindow taskCenterHost)
                taskCenterHost.CloseRequested -= CloseButton_Click;

            if (PopupWindow != null)
            {
                PopupWindow.Opened -= PopupWindow_Opened;
                PopupWindow.Closed -= PopupWindow_Closed;
                PopupWindow.IsOpen = false;
                PopupWindow.PlacementTarget = null;
                PopupWindow.Child = null;
            }

            _taskCenterWindow = null;
            PopupWindow = null;
        }

        private void OnTaskCenterShowAction(object sender, MessageEventArgs message)
        {
            // Only TableItemIndex payloads are handled; anything else is ignored.
            if (message.Data is TableItemIndex index)
            {
                NLogHelper.LogInfo(
                    $"[TaskCenterPopupTrace] screenControls Message TaskCenterShowMessage tab={index}");
                TaskCenterViewModel.TrackViewPublishCenter();
                EnsureTaskCenterPopupCreated();
                ShowPublishTasks();
                // The tab switch is published after the publish window is set as the child.
                // Setting the toggle flag makes this message flip the popup: a closed popup opens,
                // and an open one closes.
                MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterSwitchTabMessage", index));
                _shouldTogglePopup = true;
                ShowTaskCenter();
            }
        }

        /// <summary>
        /// 下载任务（日志等）入队后打开任务中心弹窗，显示下载中心的任务；弹窗已打开时保持打开。
        /// </summary>
        private void OnDownLoadTaskCenterShowAction(object sender, MessageEventArgs message)
        {
            if (message.Data is not TableItemIndex index)
                return;
            EnsureTaskCenterPopupCreated();
            // Stays null only after Dispose, when EnsureTaskCenterPopupCreated returns without
            // creating anything.
            if (PopupWindow == null)
                return;
            if (_downloadTaskCenterWindow == null)
            {
                // Built once and reused, backed by DownloadTaskManager and sharing the same popup
                // as the publish window.
                var downloadViewModel = new TaskCenterViewModel(DownloadTaskManager.GetInstance(), "DownLoad");
                downloadViewModel.SetPop(PopupWindow);
                _downloadTaskCenterWindow = new TaskCenterWindow(downloadViewModel);
                _downloadTaskCenterWindow.CloseRequested += CloseButton_Click;
            }
            PopupWindow.Child = _downloadTaskCenterWindow;
            MessageCenter.Instance.Publish(this, new MessageEventArgs("DownLoadTaskCenterSwitchTabMessage", index));
            // Toggles only when the popup is closed, so an open popup stays open instead of being
            // flipped shut.
            _shouldTogglePopup = !PopupWindow.IsOpen;
            ShowTaskCenter();
        }

        /// <summary>
        /// 任务中心按钮与发布的显示消息显示发布任务
        /// </summary>
        private void ShowPublishTasks()
        {
            // _taskCenterWindow is assigned together with PopupWindow, so the child is the publish
            // window whenever a popup exists.
            if (PopupWindow != null)
                PopupWindow.Child = _taskCenterWindow;
        }

        private void OnTaskCenterTipAction(object sender, MessageEventArgs message)
        {
            if (message.Data is bool hasNew)
            {
                // Examples: true with GrayNone gives GreenComplete; true while RedError stays
                // RedError; false always gives RedError. A non-bool payload falls to GrayNone
                // below.
                TipType = hasNew && TipType != TaskCenterTipType.RedError ? TaskCenterTipType.GreenComplete : TaskCenterTipType.RedError;
            }
            else
            {
                TipType = TaskCenterTipType.GrayNone;
            }
            UpdateTaskCenterTip();
        }

        private void InitTaskTip()
        {
            // If the stored value is missing or does not parse, TipType keeps its GrayNone default
            // and only a warning is logged.
            string tipType = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue(ConfigKey_TaskCenterTip);
            if(Enum.TryParse(tipType, out TaskCenterTipType type))
            {
                TipType = type;
                UpdateTaskCenterTip();
            }
            else
            {
                NLogHelper.LogWarn($"Config GetValue error. key={ConfigKey_TaskCenterTip} value={tipType} is not a valid TaskCenterTipType");
            }
        }

        private void UpdateTaskCenterTip()
        {
            UpdateTaskCenterTip(TipType);
        }

        private void UpdateTaskCenterTip(TaskCenterTipType tipType)
        {
            // The work is posted to the UI dispatcher, so the image and the saved value change
            // after this method returns.
            Brireria.Base.Threading.UiDispatcherProvider.Post(() =>
            {
                if (tipType == TaskCenterTipType.GreenComplete)
                {
                    Image_TaskCenterTips.Source = ResourceDictionaryManager.GetResourceObj<ImageSource>("TaskCenter_TaskTip_GreenDrawingImage");
                    Image_TaskCenterTips.Visibility = Visibility.Visible;
                }
                else if (tipType == TaskCenterTipType.RedError)
                {
                    Image_TaskCenterTips.Source = ResourceDictionaryManager.GetResourceObj<ImageSource>("TaskCenter_TaskTip_RedDrawingImage");
                    Image_TaskCenterTips.Visibility = Visibility.Visible;
                }
                else
                {
                    Image_TaskCenterTips.Visibility = Visibility.Collapsed;
                }

                // Saves the state on every update, including GrayNone, so the next construction
                // restores it.
                SharePreference.GetInstance("EvtavoSharePreference.json").SetValue(ConfigKey_TaskCenterTip, tipType.ToString());
            });
        }

        private void TaskCenter_Button_Click(object sender, RoutedEventArgs e)
        {
            // Taken before the popup is created, so a popup that does not exist yet counts as
            // closed. Used only to track clicks that open the center.
            bool wasClosed = PopupWindow == null || !PopupWindow.IsOpen;

            EnsureTaskCenterPopupCreated();
            ShowPublishTasks();

            // TipType is read before ShowTaskCenter resets it. Green opens DeviceCompleted, Red
            // opens DeviceFailed, and anything else opens WaitingForYouToTakeAction.
            if (TipType == TaskCenterTipType.GreenComplete)
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterSwitchTabMessage", TableItemIndex.DeviceCompleted));
            }
            else if (TipType == TaskCenterTipType.RedError)
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterSwitchTabMessage", TableItemIndex.DeviceFailed));
            }
            else
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenterSwitchTabMessage", TableItemIndex.WaitingForYouToTakeAction));
            }

            // Whether the popup toggles depends on _shouldTogglePopup, set in
            // TaskCenter_PreviewMouseLeftButtonDown, which runs before Click.
            ShowTaskCenter();

            if (wasClosed)
            {
                TaskCenterViewModel.TrackClickPublishCenter();
            }
        }

        private void ShowTaskCenter()
        {
            EnsureTaskCenterPopupCreated();
            // Showing the center always clears the badge to GrayNone, even when the toggle then
            // closes the popup.
            TipType = TaskCenterTipType.GrayNone;
            UpdateTaskCenterTip();

            var taskCenterButton = TaskCenter;
            if (taskCenterButton != null && PopupWindow != null)
            {
                // Anchors the custom placement callback to the TaskCenter button.
                PopupWindow.PlacementTarget = taskCenterButton;

                // 动态更新失败原因避免重复Loading产生的界面异常
                if (PopupWindow.Child is UserControl host && host.DataContext is TaskCenterViewModel viewModel)
                {
                    // Failure reasons are converted into the current language every time the
                    // center is shown, whichever task window is the child.
                    foreach (var item in viewModel.AllTasks)
                    {
                        item.TaskFailedReason = Brireria.Core.Device.Control.Publish.Lan.PublishLanHelper.Instance.ConvertToCurrentLanguage(item.TaskFailedReason);
                    }
                }

                if (_shouldTogglePopup)
                {
                    bool wasOpen = PopupWindow.IsOpen;
                    bool willOpen = !wasOpen;
                    NLogHelper.LogInfo(
                        $"[TaskCenterPopupTrace] screenControls TaskCenterToggle before={wasOpen} willOpen={willOpen} StaysOpen={PopupWindow.StaysOpen}");
                    PopupWindow.IsOpen = willOpen;
                    NLogHelper.LogInfo(
                        $"[TaskCenterPopupTrace] screenControls TaskCenterToggle after IsOpen={PopupWindow.IsOpen}");
                    _shouldTogglePopup = false;
                }
                // Cleared only when both the button and the popup exist; otherwise it stays set
                // until the popup's Closed event.
                _isButtonClicking = false;
            }
        }


        /// <summary>
        /// Shared CloseRequested handler for both the publish window and the download window.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            NLogHelper.LogInfo(
                "[TaskCenterPopupTrace] screenControls CloseRequested from child (CloseRequested event)");
            if (PopupWindow != null)
                PopupWindow.IsOpen = false;
        }

        private void TaskCenter_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isButtonClicking = true;
            // Asks for a toggle only when the popup is closed or not yet created, so a press on an
            // open popup does not reopen it through ShowTaskCenter.
            _shouldTogglePopup = (PopupWindow == null || !PopupWindow.IsOpen);
        }

        private void PopupWindow_Opened(object sender, EventArgs e)
        {
            NLogHelper.LogInfo(
                $"[TaskCenterPopupTrace] screenControls Opened IsOpen={PopupWindow.IsOpen} StaysOpen={PopupWindow.StaysOpen}");
        }

        private void PopupWindow_Closed(object sender, EventArgs e)
        {
            NLogHelper.LogInfo(
                $"[TaskCenterPopupTrace] screenControls Closed IsOpen={PopupWindow.IsOpen} StaysOpen={PopupWindow.StaysOpen}");
            _isButtonClicking = false;
            _shouldTogglePopup = false;
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // During a button press the outside-click check is skipped and the toggle flag decides
            // instead.
            if (_isButtonClicking) return;

            // Closes the popup only when the click source lies inside neither the popup content
            // nor the TaskCenter button.
            if (PopupWindow != null && PopupWindow.IsOpen
                && !IsDescendantOf(PopupWindow.Child, e.OriginalSource as DependencyObject)
                && !IsDescendantOf(TaskCenter, e.OriginalSource as DependencyObject))
            {
                NLogHelper.LogInfo(
                    $"[TaskCenterPopupTrace] screenControls close by outside_click PreviewMouseLeftButtonDown source={e.OriginalSource?.GetType().Name}");
                PopupWindow.IsOpen = false;
            }
        }

        private bool IsDescendantOf(DependencyObject parent, DependencyObject child)
        {
            // Walks visual parents upward from the child. The result is true when the child is the
            // parent itself or sits beneath it, and false for any null argument.
            if (parent == null || child == null) return false;
            DependencyObject node = child;
            while (node != null)
            {
                if (node == parent) return true;
                node = VisualTreeHelper.GetParent(node);
            }
            return false;
        }
        private void PageFrame_OnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            //导航取消，禁止页面回退
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
                return;
            }
        }

        private void EnsureTaskCenterPopupCreated()
        {
            // Lazy, one-time creation that never happens after Dispose. The popup and the publish
            // window are created together.
            if (_disposed || PopupWindow != null)
                return;

            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenControls TaskCenterPopup lazy init begin");
            _taskCenterWindow = new TaskCenterWindow();
            PopupWindow = new Popup
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = PopupPlacementHelper.CreateRightAlignBelowCallback(0, 8),
                Child = _taskCenterWindow
            };
            _taskCenterWindow.CloseRequested += CloseButton_Click;
            // Hands the popup to the publish view model, the same way the download view model
            // receives it.
            if (_taskCenterWindow.DataContext is TaskCenterViewModel popupVm)
                popupVm.SetPop(PopupWindow);
            PopupWindow.Opened += PopupWindow_Opened;
            PopupWindow.Closed += PopupWindow_Closed;
            NLogHelper.LogInfo(LogModuleType.UI, "[PerfTiming] ScreenControls TaskCenterPopup lazy init end");
        }

        private void Border_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //配置回到普通监控
            if (Brireria.UI.Common.Component.RouterManager.Instance.MonitorHomeSettingRouter == null)
            {
                //切换到普通监控
                Brireria.UI.Common.Component.RouterManager.Instance.MonitorRouter?.GoBack();
            }
            else
            {
                Brireria.UI.Common.Component.RouterManager.Instance.MonitorHomeSettingRouter?.GoHome();
            }
        }
        private void ProtocolDebuggingBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            // All four hover handlers make the same screenshot request to the view model.
            if (DataContext is ScreenOnlinePageViewModel vm)
                vm.TakeScreenShotOnHover();
        }

        private void RealTimeDebuggingBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (DataContext is ScreenOnlinePageViewModel vm)
                vm.TakeScreenShotOnHover();
        }

        private void ScheduleBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (DataContext is ScreenOnlinePageViewModel vm)
                vm.TakeScreenShotOnHover();
        }

        private void MonitorBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            if (DataContext is ScreenOnlinePageViewModel vm)
                vm.TakeScreenShotOnHover();
        }
    }
}
