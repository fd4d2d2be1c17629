/*
 * Opens or reuses the AI image window for the playlist editor, and connects the program page's
 * left program list to the shared editor view model. OnAiEditAction first reports a tracking
 * event. It stops unless the cloud user is logged in and has the image right, and a flag guards
 * against reentry. It then finds the target widget and canvas size, and either refreshes the
 * existing window or creates a new one; generated content comes back through a callback.
 * ProgramPageViewModel hands editor delegates to the local list in OnLoaded and ActivateDevice,
 * and keeps one ProgramChanged subscription, recorded in a field, that OnUnLoad removes.
 */
using Config;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Cloud.Login;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.LeftProgramList;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;



namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 节目编辑
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {

        #region AI功能
        /// <summary>
        /// 新建 AI 图像（不针对某个组件）
        /// </summary>
        public Task OnAiEditAction() => OnAiEditAction(string.Empty);

        /// <summary>
        /// 渲染窗口的 AI 编辑回调：json 为回调带来的组件标识（ptr 为其原始指针，已读出，不再使用）
        /// </summary>
        public Task OnAiEditAction(IntPtr ptr, string json) => OnAiEditAction(json);

        /// <summary>
        /// 打开AI图像生成窗口（传入当前画布尺寸、节目名称及Widget的UUID）
        /// </summary>
        public async Task OnAiEditAction(string id)
        {
            var programName = PlayListModel?.Name ?? string.Empty;
            // Passed as a delegate rather than a value; it captures programName.
            CloudAiCreationProperties Properties() => AiCreationTrackingHelper.TryCreateProperties(programName, null, true);
            try
            {
                // An empty or whitespace id means a new image rather than editing a widget, and
                // this selects the tracked service type.
                TrackingPointManager.Instance.TrackAiCreationAsync(
                string.IsNullOrWhiteSpace(id)
                    ? CloudLoginServiceType.Ai_generate_image
                    : CloudLoginServiceType.Ai_edit_image,
                Properties);
            }
            catch (Exception ex)
            {
                // A tracking failure thrown here is only logged, and opening the window continues.
                NLogHelper.LogError(LogModuleType.Trackpoint, "report TrackAiCreationAsync error ", ex);
            }

            // Without a cloud login the session is logged out, the login window is shown and the
            // action ends without opening anything.
            if (!CommonAppConfig.IsCloudUserLogined)
            {
                CloudLoginManager.Instance?.Logout();
                CloudLoginManager.Instance?.ShowLoginWindowAsync();
                return;
            }

            // Missing user info counts as no permission; the failure message shows for three
            // seconds.
            if (!(CommonAppConfig.CloudUserInfo?.HaveAigcGenerateImage ?? false))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Cloud_user_not_permission")!,
                    ResultType.Failed, delaySeconds: 3);
                return;
            }

            // 防止重复点击导致重复打开窗口
            if (_isOpeningAiAgentWindow)
                return;

            // Set here and cleared in finally, so a failure or the early return from the reuse
            // branch still releases the guard.
            _isOpeningAiAgentWindow = true;
            try
            {
                // Exceptions from this check fall into the outer catch, which turns them into a
                // message key via GetErrorResourceKey.
                AiAgentRuntimeCheck.EnsureInstalled();

                // The id is compared both with the widget UUID text and with the native ANSI
                // widget id string; with no match or no selected container, widgetItem stays null.
                var widgetItem = ContainerSelected?.Contents.Widgets.FirstOrDefault(x => x.Uuid.ToString() == id ||
                                                                                         Marshal.PtrToStringAnsi(
                                                                                             x.widgetId) == id);

                // Canvas size comes from the playlist, with fixed fallbacks when no playlist model
                // is loaded.
                double width = PlayListModel?.Width ?? 1920;
                double height = PlayListModel?.Height ?? 1920;

                // When a widget matched and the container has a layout, the container's size
                // replaces the playlist size, so output fits that region.
                if (ContainerSelected?.Layout != null && widgetItem != null)
                {
                    width = ContainerSelected.Layout.widthNum;
                    height = ContainerSelected.Layout.heightNum;
                }

                // 将 AI 生成结果交给当前选中的容器和组件
                void OnAiAddToCanvasCallback(string type, string path, bool isAiGenerated)
                {
                    // ContainerSelected is read when the callback fires, not when it was built,
                    // while widgetItem is the value captured now.
                    this.OnAiAddToCanvasCallback(type, path, ContainerSelected, widgetItem, isAiGenerated);
                }

                // An existing window is reused: its reference data is replaced and it is shown
                // again instead of creating a second window.
                if (aiAgentWindow is { } aiEditWindow)
                {
                    try
                    {
                        await aiEditWindow.ApplyReferenceContextAsync(
                            (int)width,
                            (int)height,
                            widgetItem?.OriginalDataSource,
                            OnAiAddToCanvasCallback,
                            programName);
                        // The await may finish after the field has moved on to another window or
                        // been cleared; in that case this window is not shown again.
                        if (ReferenceEquals(aiAgentWindow, aiEditWindow))
                        {
                            aiEditWindow.ShowForReuse();
                        }
                    }
                    catch (Exception ex) when (!ReferenceEquals(aiAgentWindow, aiEditWindow))
                    {
                        // The filter swallows errors only when the field changed during the await;
                        // otherwise they reach the outer catch, which shows the failure to the
                        // user.
                        NLogHelper.LogDebug(LogModuleType.CloudAi, $"AI agent reuse stopped because the window closed: {ex}");
                    }

                    return;
                }

                aiAgentWindow = new AiAgentWindow(
                    (int)width,
                    (int)height,
                    widgetItem?.OriginalDataSource,
                    OnAiAddToCanvasCallback,
                    programName);
                // Removing before adding keeps exactly one Closed handler on this instance.
                aiAgentWindow.Closed -= OnAiAgentWindowClosed;
                aiAgentWindow.Closed += OnAiAgentWindowClosed;
                aiAgentWindow.Show();
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.CloudAi, "Open AI agent window failed", e);
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource(AiAgentRuntimeCheck.GetErrorResourceKey(e))!,
                    ResultType.Failed,
                    delaySeconds: 3);
                // Closing after a failure may itself throw; that error is only logged so it does
                // not replace the original one.
                try { aiAgentWindow?.Close(); } catch (Exception closeException) { NLogHelper.LogError(LogModuleType.CloudAi, "Close failed AI agent window error", closeException); }
            }
            finally
            {
                _isOpeningAiAgentWindow = false;
            }
        }

        #endregion

    }

    /// <summary>
    /// Page view model that owns the left program list view model and forwards its requests to the
    /// editor view model returned by the PlayListEdit shell factory.
    /// </summary>
    public class ProgramPageViewModel : LifecycleViewModelBase
    {
        /// <summary>
        /// Pack URI of the editor page, used as the initial PagePath.
        /// </summary>
        private const string PLAYLISTEDITPAGEXAMLPATH = "/UI.Program;component/View/PlayListEditPage.xaml";

        /// <summary>
        /// 记录已订阅 ProgramChanged 的编辑 VM，避免重复订阅
        /// </summary>
        private PlayListEditViewModel? _programChangedSubscribedTarget;
        /// <summary>普通节目页</summary>
        public ProgramPageViewModel() : this(false)
        {
        }

        /// <summary>isJt 为 true 时为 JT 节目页</summary>
        public ProgramPageViewModel(bool? isJt) : this(isJt == true)
        {
        }

        /// <summary>
        /// Both other constructors end here; the flag goes to the list view model, and JT program
        /// selection is routed to the editor.
        /// </summary>
        public ProgramPageViewModel(bool isJT)
        {
            ProgramListUCDataContext = new ProgramListUCViewModel(isJT)
            {
                SelectJtProgramIdChangeAction = SelectJtProgramIdChangeAction
            };
        }

        /// <summary>左侧本地/JT 列表 ⇄ 右侧编辑内核</summary>
        private void WireLeftListToPlayListEdit()
        {
            LocalProgramListUCViewModel? localListVm = ProgramListUCDataContext.LocalProgramListUCDataContext;
            if (localListVm == null)
                return;

            PlayListEditViewModel editVm = PlaylistEditorDataContext;
            // screenUuid is ignored, and index is passed before screenDataChange with a null last
            // argument.
            localListVm.LoadEditPageAction = (playListData, screenDataChange, index, screenUuid) =>
                editVm.LoadParams(playListData, index, screenDataChange, null);
            localListVm.EnsureHtmlEditorPersistedBeforeProgramSwitch = () =>
                editVm.EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.SwitchPage);
            localListVm.EnsureHtmlEditorPersistedBeforeExport = () =>
                editVm.EnsureHtmlEditorPersistedForExportAsync();
            localListVm.CheckResolutionIsAdaptiveAction = editVm.CheckResolutionIsAdaptive;
            // Wiring runs on every load, so handlers must not stack: when the editor instance
            // changed, the old one is unsubscribed first; when unchanged, nothing is added.
            if (!ReferenceEquals(_programChangedSubscribedTarget, editVm))
            {
                if (_programChangedSubscribedTarget != null)
                    _programChangedSubscribedTarget.ProgramChanged -= localListVm.ProgramChanged;

                editVm.ProgramChanged += localListVm.ProgramChanged;
                _programChangedSubscribedTarget = editVm;
            }

            // These delegates are simply overwritten on each wiring, so repeating it is harmless.
            localListVm.UpdatePlayListModelAction = UpdatePlayListModel;
            localListVm.OnScreenShot = OnScreenShot;
            localListVm.RenamePlayListNameAction = LoadPlayListName;
        }

        public void SetAction(Action action)
        {
            PlaylistEditorDataContext.LoginAction = action;
        }

        private string _pagePath = PLAYLISTEDITPAGEXAMLPATH;
        public string PagePath
        {
            get => _pagePath;
            set => SetProperty(ref _pagePath, value);
        }

        private ProgramListUCViewModel _programListUCDataContext;
        public ProgramListUCViewModel ProgramListUCDataContext
        {
            get => _programListUCDataContext;
            set => SetProperty(ref _programListUCDataContext, value);
        }

        /// <summary>
        /// Evaluated on every access; WireLeftListToPlayListEdit and ActivateDevice each take one
        /// snapshot and use it throughout.
        /// </summary>
        public PlayListEditViewModel PlaylistEditorDataContext =>
            Brireria.UI.Program.View.PlayListEdit.GetOrCreateShellViewModel();

        private void UpdatePlayListModel(PlayListData playListData)
        {
            PlaylistEditorDataContext.UpdatePlayListModel(playListData);
        }
        public async Task OnScreenShot()
        {
            await PlaylistEditorDataContext.OnScreenShot();
        }

        public override void OnLoaded()
        {
            base.OnLoaded();
            // The base call runs first, then the left list is connected to the editor.
            WireLeftListToPlayListEdit();
        }

        private void LoadPlayListName(string uuid, string name)
        {
            PlaylistEditorDataContext.LoadPlayListName(uuid, name);
        }

        private void SelectJtProgramIdChangeAction(int programId)
        {
            PlaylistEditorDataContext.UpdateSelectedJtProgramId(programId);
        }

        /// <summary>
        /// 处理设备选择。ActivateDevice 会根据设备选择的时候刷新列表
        /// </summary>
        /// <param name="deviceItemModel"></param>
        /// <param name="clear">Only clear the cache when switching programs for different devices, not when refreshing</param>
        public void ActivateDevice(TreeDeviceItemModel deviceItemModel, bool clear = true)
        {
            //如果不是加载状态调用一次设备选择表示软件被激活时发起的设备选择
            if (!IsLoaded)
            {
                // A device selection before the page has loaded runs OnLoaded so that the wiring
                // exists.
                OnLoaded();
            }

            // Only a switch to a different device clears the load record; a refresh keeps it.
            if (clear)
                ProgramListUCDataContext.LocalProgramListUCDataContext?.ClearLoadRecord();
            ProgramListUCDataContext.LocalProgramListUCDataContext?.OnLoaded(deviceItemModel);

            PlayListEditViewModel shell = PlaylistEditorDataContext;
            LocalProgramListUCViewModel? leftListViewModel = ProgramListUCDataContext.LocalProgramListUCDataContext;
            if (leftListViewModel != null)
            {
                // The editor's LoginAction, set through SetAction, is shared with the list.
                leftListViewModel.LoginAction = shell.LoginAction;
                shell.ClearRelatedProgramsAction = () => leftListViewModel.ClearRelatedPrograms();
                // Looks the uuid up in the list's PlayLists; an unknown uuid or a null collection
                // does nothing.
                shell.TopSelectedRelatedProgramAction = (uuid) =>
                {
                    var playListVm =
                        leftListViewModel.PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
                    if (playListVm != null)
                        leftListViewModel.TopSelectedRelatedProgram(playListVm);
                };
            }

            // Timing log; a null device prints "-" for the serial number.
            NLogHelper.LogInfo(LogModuleType.Program,
                $"[PerfTiming] ProgramPageViewModel.ActivateDevice hash={GetHashCode()} sn={deviceItemModel?.SN ?? "-"} clear={clear} hasLeftList={leftListViewModel != null}");
        }
        public override void OnUnLoad()
        {
            // Skips cleanup when the page was never loaded or was already unloaded, so it does not
            // run twice.
            if (!IsLoaded)
            {
                return;
            }

            base.OnUnLoad();
            var localListVm = ProgramListUCDataContext.LocalProgramListUCDataContext;
            // Removes the single recorded handler and clears the record, so the next OnLoaded
            // subscribes again; without a list view model, the record is kept.
            if (localListVm != null && _programChangedSubscribedTarget != null)
            {
                _programChangedSubscribedTarget.ProgramChanged -= localListVm.ProgramChanged;
                _programChangedSubscribedTarget = null;
            }

            // The list view model gets its own unload after the subscription is removed.
            localListVm?.OnUnLoad();
        }

        public void UpdateUI()
        {

        }
    }

}
