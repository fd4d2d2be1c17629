/*
 * Covers the AI overlay, AI capsule and Jt protocol parts of the playlist edit view model. Before
 * a program switch or app close, it gates on saving the HTML editor. It works out the AI capsule
 * mode from the page query service and drives the shared overlay state. The `_aiOverlayBusy` flag,
 * set through SetAiOverlayBusy, locks the edit area and forces the capsule to Hidden. For Jt
 * programs it translates the playlist into a Jt program, flattens its protocol into numbered rows,
 * and syncs them into a collection that stays bound. The protocol text can be copied to the
 * clipboard from a dedicated STA thread.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiCommon.Slot;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.JtProgram.MediaWidget;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.Common.Component.Windows;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.Resources.String;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using AiResizeCapsuleSubViewModel = Brireria.UI.Program.ViewModel.AiResize.AiResizeViewModel;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 节目播放列表编辑界面ViewModel
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
                /// 切节目/关软触发的持久化门禁：脏则显示保存遮罩并导出持久化；
                /// 切节目时导出失败或异常则丢弃脏 Overlay 会话且仍放行切换。
                /// </summary>
                /// <param name="reason">触发原因（切节目/关软）。</param>
                /// <param name="cancellationToken">取消令牌。</param>
                /// <returns>true=放行切换/退出；false=导出失败（已 Toast）或已取消，应阻断。</returns>
                private async Task<bool> EnsureHtmlEditorPersistedCoreAsync(HtmlEditorPersistReason reason,
                    CancellationToken cancellationToken)
                {
                    // The delegate is copied to a local before the null check, so the check and
                    // the call use the same instance. A null delegate means no HTML editor is
                    // attached, so the switch or exit is allowed at once.
                    var persist = PersistHtmlEditorAsync;
                    if (persist == null)
                    {
                        return true;
                    }
        
                    // The saving mask appears only when the editor reports dirty. The persist
                    // delegate is still called when the editor is clean, and it decides what a
                    // clean save means.
                    if (IsHtmlEditorDirtyFunc?.Invoke() == true)
                    {
                        CommonSavingMask.Instance.ShowMask();
                    }
        
                    try
                    {
                        // ConfigureAwait(true) resumes on the captured UI context. The mask,
                        // ResultBox and discard calls that follow depend on running on the
                        // dispatcher thread.
                        var r = await persist(reason, cancellationToken).ConfigureAwait(true);
                        if (r.Success)
                        {
                            return true;
                        }
        
                        CommonSavingMask.Instance.HideMask();
        
                        // The reason decides the failure policy. SwitchProgram never blocks: the
                        // dirty session is discarded and true is returned. Every other reason,
                        // such as Close, shows a failure toast and returns false so the caller
                        // stops.
                        if (reason == HtmlEditorPersistReason.SwitchProgram)
                        {
                            // 按用户决策：切节目导出失败/取消时丢弃脏 Overlay 会话并放行，避免残留编辑态阻塞
                            NLogHelper.LogWarn(LogModuleType.Debug,
                                "【AiBeautify】切节目导出失败已丢弃脏会话放行 code=" + r.ErrorCode + " msg=" + r.ErrorMessage);
                            var discardFunc = DiscardHtmlEditorAsync;
                            if (discardFunc != null)
                            {
                                await discardFunc(cancellationToken).ConfigureAwait(true);
                            }
        
                            return true;
                        }
        
                        NLogHelper.LogWarn(LogModuleType.Debug,
                            $"【AiBeautify】HTML导出失败 reason={reason} code={r.ErrorCode} msg={r.ErrorMessage}");
                        // If the service returns an empty or whitespace message, the generic
                        // localized "save failed, retry" text is shown in its place.
                        var tip = string.IsNullOrWhiteSpace(r.ErrorMessage)
                            ? ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_SaveFailedRetry)
                            : r.ErrorMessage;
                        ResultBox.Instance.ShowResult(tip, ResultType.Failed);
                        return false;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation returns false for every reason, SwitchProgram included.
                        // Unlike other exceptions, it does not discard the session or let the
                        // switch through.
                        CommonSavingMask.Instance.HideMask();
                        NLogHelper.LogInfo(LogModuleType.ApiClient,
                            $"【AiBeautify】【HtmlEditor】持久化门禁取消 reason={reason}");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        CommonSavingMask.Instance.HideMask();
                        // An unexpected exception during SwitchProgram follows the same policy as
                        // a failed result. The discard call has its own try/catch, so even a
                        // failing discard still returns true and the switch goes ahead.
                        if (reason == HtmlEditorPersistReason.SwitchProgram)
                        {
                            NLogHelper.LogWarn(LogModuleType.Debug,
                                "【AiBeautify】切节目持久化异常已丢弃脏会话放行 msg=" + ex.Message);
                            var discardFunc = DiscardHtmlEditorAsync;
                            if (discardFunc != null)
                            {
                                try
                                {
                                    await discardFunc(cancellationToken).ConfigureAwait(true);
                                }
                                catch (Exception discardEx)
                                {
                                    NLogHelper.LogError(LogModuleType.Debug, "【AiBeautify】切节目丢弃脏会话失败", discardEx);
                                }
                            }
        
                            return true;
                        }
        
                        // For non-switch reasons the exception is logged with its stack and the
                        // generic retry message is shown. The raw exception text never reaches the
                        // user.
                        NLogHelper.LogError(LogModuleType.Debug, $"【AiBeautify】HTML导出异常 reason={reason} msg={ex.Message}", ex);
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_SaveFailedRetry), ResultType.Failed);
                        return false;
                    }
                    finally
                    {
                        // The finally block runs after every return above, so the mask is hidden
                        // on every exit path, including success.
                        CommonSavingMask.Instance.HideMask();
                    }
                }
        /// <summary>
        /// 切页后的收敛入口：把 beautifyStatus 交给已解耦的服务方法处理。
        /// </summary>
        private async Task ObserveAiBeautifyPageActivatedAsync(PageInfo pageInfo)
        {
            try
            {
                // The delegate is copied to a local and invoked with CancellationToken.None, so
                // page activation cannot be cancelled from here. Any exception is logged and
                // swallowed, so callers never see a faulted task.
                var activated = AiBeautifyPageActivatedAsync;
                if (activated != null)
                {
                    await activated(pageInfo, CancellationToken.None).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】【HtmlEditor】页面激活画布切换失败", ex);
            }
        }
        /// <summary>
        /// Entry point for the restore path. It goes through the same observer, so activation
        /// failures are logged and not thrown.
        /// </summary>
        public Task RaisePageActivatedForRestoreAsync(PageInfo pageInfo)
        {
            return ObserveAiBeautifyPageActivatedAsync(pageInfo);
        }
        /// <summary>
        /// 按 widget uuid 删除（给 AI 美化修正链使用），定位到所属容器后复用 DeleteWidgetById。
        /// </summary>
        private void DeleteWidgetForAiBeautify(string widgetUuid)
        {
            // Returns without action when there is no selected scene, no page containers, or a
            // blank uuid.
            var scene = SelectedSceneListItem;
            if (scene?.Page?.WidgetContainers == null || string.IsNullOrWhiteSpace(widgetUuid))
            {
                return;
            }
            foreach (var container in scene.Page.WidgetContainers)
            {
                var widgets = container?.Contents?.Widgets;
                if (widgets == null)
                {
                    continue;
                }
                // Matching uses exact string equality on Uuid.ToString(), so the caller's string
                // must have the same format and case. Only the first container holding the widget
                // is used, and DeleteWidgetById then does the actual removal.
                if (widgets.Any(w => w != null && w.Uuid.ToString() == widgetUuid))
                {
                    DeleteWidgetById(widgetUuid, container, scene);
                    return;
                }
            }
        }
        /// <summary>
        /// 删除当前场景中无控件的窗口容器（AI 美化使用）。
        /// </summary>
        private void DeleteEmptyContainersForAiBeautify()
        {
            var scene = SelectedSceneListItem;
            if (scene?.Page?.WidgetContainers == null)
            {
                return;
            }
            // A container counts as empty when its Contents or Widgets is null, or when Widgets
            // has zero items. The ids are collected into a list first, so the deletions below do
            // not modify the sequence being enumerated.
            var empties = scene.Page.WidgetContainers
                .Where(c => c?.Contents?.Widgets == null || c.Contents.Widgets.Count == 0)
                .Select(c => c.Uuid.ToString())
                .ToList();
            foreach (var id in empties)
            {
                DeleteWidgetContainerById(id, scene);
            }
        }
        /// <summary>
        /// 根据当前选中页/场景与美化状态重算胶囊态（Hidden / BeautifyOnly / RevertAndRebeautify）。
        /// </summary>
        public void RefreshAiCapsuleMode()
        {
            // Assigning the recomputed value to AiCapsuleMode publishes it through the property
            // setter.
            AiCapsuleMode = ComputeAiCapsuleMode();
        }
        /// <summary>
        /// 当前选中页 + 选中场景是否已完成 AI 美化（beautify_status=5）。
        /// 任意一个为空则视为未完成。
        /// </summary>
        private bool IsCurrentPageAiBeautifyReady()
        {
            // Returns true only when a page record exists and its status equals
            // BeautifyLayoutDone. A missing program id, scene, query service or record all give
            // false.
            var programId = playListModel?.Uuid;
            var sceneId = SelectedSceneListItem?.Uuid;
            if (string.IsNullOrWhiteSpace(programId) || !sceneId.HasValue)
            {
                return false;
            }

            var service = AiBeautifyServices.PageQuery;
            if (service == null)
            {
                return false;
            }

            var dto = service.GetPage(programId, sceneId.Value.ToString());
            return dto?.BeautifyStatus == BeautifyStatus.BeautifyLayoutDone;
        }
        private void OnAiResizePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to the resize view model's IsButtonVisible are handled. They raise the
            // two dependent capsule properties.
            if (e.PropertyName != nameof(AiResizeCapsuleSubViewModel.IsButtonVisible))
            {
                return;
            }

            RaisePropertyChanged(nameof(AiResizeCapsuleButtonVisibility));
            RaisePropertyChanged(nameof(AiResizeCapsuleButtonMargin));
            // When the resize button becomes visible, the AiCapsuleModeChanged event is raised so
            // listeners can re-evaluate the capsule layout.
            if (AiResize.IsButtonVisible)
            {
                // 自适应按钮显示时补一次胶囊重算。
                AiCapsuleModeChanged?.Invoke();
            }
        }
        /// <summary>
        /// 胶囊三态判定：
        /// - Hidden            ：无文本/图片控件 / 关节目 / 仅打开室内屏；
        /// - BeautifyOnly      ：有控件但当前节目/场景尚未 AI 美化；
        /// - RevertAndRebeautify：当前节目/场景已 AI 美化（beautifyStatus=OK5）。
        /// </summary>
        private AiCapsuleMode ComputeAiCapsuleMode()
        {
            // These checks come first: a Jt program, or an overlay marked busy, always hides the
            // capsule, whatever the page state.
            if (IsJtProgram || _aiOverlayBusy)
            {
                return AiCapsuleMode.Hidden;
            }

            var programId = playListModel?.Uuid;
            var sceneId = SelectedSceneListItem?.Uuid;
            if (string.IsNullOrWhiteSpace(programId) || !sceneId.HasValue)
            {
                return AiCapsuleMode.Hidden;
            }

            var service = AiBeautifyServices.PageQuery;
            var dto = service?.GetPage(programId, sceneId.Value.ToString());
            // When a page record exists, it alone decides the mode. RevertAndRebeautify needs both
            // BeautifyLayoutDone and CanRevertToOriginal == 1. For example, a record that is done
            // but has CanRevertToOriginal 0 gives Hidden, as does any other status.
            if (dto != null)
            {
                if (dto.BeautifyStatus == BeautifyStatus.BeautifyLayoutDone
                    && dto.CanRevertToOriginal == 1)
                {
                    return AiCapsuleMode.RevertAndRebeautify;
                }

                return AiCapsuleMode.Hidden;
            }

            // The widget eligibility check runs only when no page record exists. BeautifyOnly is
            // therefore possible only for a scene with no record yet that has an eligible picture
            // or text widget.
            if (!AiBeautifyCapsuleEligibility.HasEligiblePictureOrText(SelectedSceneListItem))
            {
                return AiCapsuleMode.Hidden;
            }

            return AiCapsuleMode.BeautifyOnly;
        }
        /// <summary>
        /// Looks up the given resource key and shows that localized text as a success result.
        /// </summary>
        private static void OnAiBeautifyCapsuleStub(string resourceKey)
        {
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource(resourceKey),
                ResultType.Success);
        }
        /// <summary>
        /// 立即把状态栏直接切到“运行中”并展示步骤。
        /// </summary>
        public void ShowRunningOverlayDebug()
        {
            // If ownership of the overlay for Beautify cannot be taken, an info dialog asks the
            // user to wait, and the overlay state is left as it is.
            if (!TryBeginOverlay(AiOverlayOwner.Beautify))
            {
                WindowManagement.ShowDialogWindow(
                    DialogType.InfoDialog,
                    Visibility.Visible,
                    ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_WaitPreviousTask),
                    "");
                return;
            }

            EnsureOverlayCommandsWired();

            var state = AiOverlayState;
            // The steps are reset to pending before the five localized step labels are seeded. The
            // submitting step is then entered with the overlay title and subtitle.
            state.ResetStepsPending();
            state.EnsureBeautifyStepsSeeded(
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Step0),
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Step1),
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Step2),
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Step3),
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Step4));
            state.CancelText = ResourceDictionaryManager.GetResource(KeyNames.AiCommon_Overlay_Cancel);
            state.ElapsedText = ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Elapsed);
            state.EnterSubmittingStep(
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Title),
                ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_SubmittingSubtitle));
            state.Mode = AiOverlayMode.Running;
            // Marking busy before mounting locks the edit area and makes the capsule recompute to
            // Hidden, because ComputeAiCapsuleMode returns Hidden while busy.
            SetAiOverlayBusy(true);
            RequestOverlayMount();
        }
        /// <summary>
        /// 立即把状态栏切到“失败”，用来查看失败态的 UI 和按钮。
        /// </summary>
        public void ShowFailedBeautifyOverlayDebug()
        {
            // Unlike the running variant, a failed ownership claim here returns silently, without
            // a dialog.
            if (!TryBeginOverlay(AiOverlayOwner.Beautify))
            {
                return;
            }

            EnsureOverlayCommandsWired();

            var state = AiOverlayState;
            state.Failed.Message = ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_FailBeautify);
            state.Failed.PrimaryText = ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_RetryBeautify);
            state.Failed.SecondaryText = ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_Overlay_Revert);
            // The failure message and both button captions are set before the mode changes, so the
            // failed view has its texts ready when the mode switches.
            state.Mode = AiOverlayMode.FailedBeautify;
            SetAiOverlayBusy(true);
            RequestOverlayMount();
        }
        /// <summary>
        /// 手动隐藏状态栏临时态。
        /// </summary>
        public void HideAiOverlay()
        {
            // When the resize flow owns the overlay, only the mode and busy flag are cleared, and
            // EndOverlay is not called. For any other owner, EndOverlay is called with the current
            // owner.
            if (_aiOverlayOwner == AiOverlayOwner.Resize)
            {
                AiOverlayState.Mode = AiOverlayMode.Hidden;
                SetAiOverlayBusy(false);
                return;
            }
            EndOverlay(_aiOverlayOwner);
        }
        /// <summary>
        /// 关于流程启动前检查是否还有未完成的 AI 动作；若有则由外壳弹出确认框。
        /// </summary>
        public bool HasUnfinishedAiWork()
        {
            // Four sources are checked in order. The overlay counts only while busy and in Running
            // or FailedBeautify mode. After that come the beautify entry's IsBusy, unfinished
            // resize work, and whether the shared AI task slot is held.
            if (_aiOverlayBusy && (AiOverlayState.Mode == AiOverlayMode.Running || AiOverlayState.Mode == AiOverlayMode.FailedBeautify))
            {
                return true;
            }
            if (_aiBeautifyEntry?.IsBusy == true)
            {
                return true;
            }
            if (AiResize.HasUnfinishedWork)
            {
                return true;
            }
            return AiCommonTaskSlot.Instance.IsHeld;
        }
        /// <summary>
        /// 用户确认关软后取消未完成的 AI 自适应/美化并隐藏状态栏。
        /// </summary>
        public void CancelUnfinishedAiWorkOnExit()
        {
            // Cancels resize first, then the active beautify task, then hides the overlay,
            // whatever its owner.
            NLogHelper.LogInfo(LogModuleType.ApiClient, "关软：取消未完成 AI 自适应/美化");
            AiResize.CancelForAppExit();
            _aiBeautifyEntry?.CancelActiveAsync();
            HideAiOverlay();
        }
        /// <summary>
        /// 关软-统一出口：
        /// 1) HTML 编辑内容持久化；
        /// 2) 等待后台物化任务跑完。
        /// 两步各自 try/catch 并记录日志，异常不阻断退出。
        /// </summary>
        public async Task PersistHtmlEditorOnCloseAsync()
        {
            try
            {
                // The log records the dirty flag. Persistence runs with the Close reason, its
                // boolean result is not used, and exit continues either way.
                NLogHelper.LogInfo(LogModuleType.ApiClient, $"关软-统一出口：HTML 编辑内容持久化开始 dirty={IsHtmlEditorDirtyFunc?.Invoke()}");
                await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Close, CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // 导出失败不阻断退出：进程即将结束，吞掉不代表成功（诊断日志已记录 ERROR）。
                NLogHelper.LogError(LogModuleType.ApiClient, "关软-统一出口：HTML 编辑内容持久化失败（继续退出）", ex);
            }

            try
            {
                // Runs even if the first step threw, because each step has its own try/catch.
                await AiBeautifyMarkHelper.WhenAllMaterializeAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ApiClient, "关软-统一出口：等待后台物化完成异常（继续退出）", ex);
            }
        }
        /// <summary>
        /// 返回关软提示文案：自适应未完成时用自适应提示，否则用美化提示。
        /// </summary>
        public string GetUnfinishedAiExitMessage()
        {
            // When both resize and beautify are unfinished, the resize message takes precedence.
            return AiResize.HasUnfinishedWork
                ? ResourceDictionaryManager.GetResource(KeyNames.AiResize_ExitUnfinished)
                : ResourceDictionaryManager.GetResource(KeyNames.AiBeautify_ExitUnfinished);
        }
        private void SetAiOverlayBusy(bool busy)
        {
            // This equality guard means IsEditAreaLocked notifications and capsule recomputation
            // happen only on real transitions.
            if (_aiOverlayBusy == busy)
            {
                return;
            }

            _aiOverlayBusy = busy;
            RaisePropertyChanged(nameof(IsEditAreaLocked));
            RefreshAiCapsuleMode();
        }
        private void EnsureOverlayCommandsWired()
        {
            // The three commands are created together once. A non-null CancelCommand therefore
            // means all three are already wired.
            if (AiOverlayState.CancelCommand != null)
            {
                return;
            }

            // Cancel switches the overlay to the failed-beautify view. The two retry buttons hide
            // the overlay and show the text for their own resource key as a success result.
            AiOverlayState.CancelCommand = new DelegateCommand<object>(_ =>
            {
                ShowFailedBeautifyOverlayDebug();
            });

            AiOverlayState.RetryPrimaryCommand = new DelegateCommand<object>(_ =>
            {
                HideAiOverlay();
                OnAiBeautifyCapsuleStub(KeyNames.AiBeautify_Overlay_RetryBeautify);
            });

            AiOverlayState.RetrySecondaryCommand = new DelegateCommand<object>(_ =>
            {
                HideAiOverlay();
                OnAiBeautifyCapsuleStub(KeyNames.AiBeautify_Overlay_Revert);
            });
        }


        /// <summary>
        /// 设备是否支持 HDMI 输入窗口。
        /// </summary>
        public bool IsHDMIInSupport
        {
            get => _isHDMIInSupport;
            set => SetProperty(ref _isHDMIInSupport, value);
        }

        /// <summary>
        /// 设备是否支持“环境媒体”。
        /// </summary>
        public bool IsEnvironmentMediaSupport
        {
            get => _isEnvironmentMediaSupport;
            set => SetProperty(ref _isEnvironmentMediaSupport, value);
        }

        public ProgramType ProgramType
        {
            get => _programType;
            set
            {
                // IsJtProgram is reassigned on every set, even when the value has not changed.
                // ComputeAiCapsuleMode reads it to hide the capsule.
                SetProperty(ref _programType, value);
                IsJtProgram = value == ProgramType.Jt;
            }
        }

        public string JtProgramProtocol
        {
            get => _JtProgramProtocol;
            set
            {
                // Every assignment rebuilds the protocol rows and JtProtocolText from the new text
                // and the current `_jtProgram`.
                SetProperty(ref _JtProgramProtocol, value);
                GetJtProtocolModels();
            }
        }

        public void UpdatePlayListModel(PlayListData playListData)
        {
            if (playListData != null)
            {
                // Aspect-ratio normalization runs before assignment, so PlayListModel receives the
                // normalized data. The Jt protocol is then regenerated from it. Null input is
                // ignored entirely.
                NormalizeAspectRatioForLegacyPrograms(playListData);
                PlayListModel = playListData;
                UpdateJtProgramProtocol();
            }
        }

        public void UpdateJtProgramProtocol()
        {
            // Only Jt programs are translated. Width and height are cast to int, so fractional
            // parts are truncated.
            if (ProgramType.IsJtProgram())
            {
                if (playListModel == null)
                {
                    return;
                }
                var jtProgram = new JtProgram((int)playListModel.Width, (int)playListModel.Height);
                // If translation fails, the previous `_jtProgram` and protocol text are kept
                // unchanged.
                if (jtProgram.ToTrafficModel(playListModel) != JtTranslatorCode.Success)
                {
                    return;
                }
                // `_jtProgram` must be set before JtProgramProtocol, because that setter
                // immediately runs GetJtProtocolModels, which reads `_jtProgram`.
                _jtProgram = jtProgram;
                JtProgramProtocol = jtProgram.ToTrafficProtocol();
            }
        }

        public ObservableCollection<JtProtocolModel> JtProtocolModels
        {
            get => _jtProtocolModels;
            set => SetProperty(ref _jtProtocolModels, value);
        }

        private void GetJtProtocolModels()
        {
            // Both the protocol text and the translated program are required. Without them the
            // existing rows are left untouched.
            if (string.IsNullOrWhiteSpace(JtProgramProtocol) || _jtProgram == null)
            {
                return;
            }
            Guid? selectedWId = null;
            if (SelectedWidgetItem != null)
            {
                selectedWId = SelectedWidgetItem?.Uuid;
            }
            // Rows 1 and 2 are fixed. The item count in row 2 includes empty pages, because it is
            // the total page count.
            var models = new List<JtProtocolModel>
            {
                new JtProtocolModel {
                    Index = 1,
                    Context = "[all]"
                },
                new JtProtocolModel {
                    Index = 2,
                    Context = $"items={_jtProgram.Pages.Count}"
                }
            };
            var index = 3;
            // `i` advances for every page, including empty ones, so item labels skip them, while
            // `index` stays continuous. For example, pages with 2, 0 and 1 widgets give "items=3",
            // "[item1]" and then "[item3]".
            var i = 1;
            foreach (var page in _jtProgram.Pages)
            {
                if (page.Widgets.Count <= 0)
                {
                    i++;
                    continue;
                }
                models.Add(new JtProtocolModel
                {
                    Index = index++,
                    Context = $"[item{i}]"
                });
                // Each non-empty page gets a header row, a param row built from its duration plus
                // fixed trailing values, and then one or more rows per widget.
                models.Add(new JtProtocolModel
                {
                    Index = index++,
                    Context = $"param={page.Duration},1,1,1,0,5,1"
                });
                foreach (var widget in page.Widgets)
                {
                    // An image widget's protocol is split on Jt_Protocol_Separator into two rows,
                    // the first two pieces. Any other widget becomes one row with the separator
                    // removed. Every row of a widget is marked selected when its uuid equals the
                    // selected widget's uuid.
                    if (widget is JtImageWidget)
                    {
                        var len = widget.ToTrafficProtocol().Split(Jt_Protocol_Separator, StringSplitOptions.None);
                        models.Add(new JtProtocolModel
                        {
                            Index = index++,
                            Context = len[0] ?? "",
                            IsSelected = widget.Uuid == selectedWId
                        });
                        models.Add(new JtProtocolModel
                        {
                            Index = index++,
                            Context = len[1] ?? "",
                            IsSelected = widget.Uuid == selectedWId
                        });
                    }
                    else
                    {
                        models.Add(new JtProtocolModel
                        {
                            Index = index++,
                            Context = widget.ToTrafficProtocol().Replace(Jt_Protocol_Separator, "") ?? "",
                            IsSelected = widget.Uuid == selectedWId
                        });
                    }
                }
                i++;
            }
            // The closing info row uses the current value of `index` without incrementing it,
            // because it is the last row. For example, one page with an image and a text widget
            // gives rows 1 to 8, with info as row 8.
            models.Add(new JtProtocolModel
            {
                Index = index,
                Context = $"info={_jtProgram.W},{_jtProgram.H}"
            });

            // 同步更新集合，而不是重新创建，以避免ComboBox ItemsSource绑定断开
            SyncJtProtocolModels(models);
            // JtProtocolText is refreshed after the rows, from the same protocol string.
            JtProtocolText = JtProgramProtocol;
        }

        // 同步JtProtocolModels集合，保持集合引用不变
        private void SyncJtProtocolModels(List<JtProtocolModel> newModels)
        {
            // 更新现有项
            for (int i = 0; i < newModels.Count && i < _jtProtocolModels.Count; i++)
            {
                // The overlapping prefix is updated in place, then missing items are appended and
                // extra items are trimmed from the end. For example, 5 existing and 8 new means
                // updating 0–4 and adding 5–7, while 8 existing and 5 new means updating 0–4 and
                // removing the last 3. `_jtProtocolModels` must not be null here.
                var existingModel = _jtProtocolModels[i];
                var newModel = newModels[i];
                
                // 更新属性
                existingModel.Index = newModel.Index;
                existingModel.Context = newModel.Context;
                existingModel.IsSelected = newModel.IsSelected;
            }
            
            // 添加新项
            for (int i = _jtProtocolModels.Count; i < newModels.Count; i++)
            {
                _jtProtocolModels.Add(newModels[i]);
            }
            
            // 移除多余项
            while (_jtProtocolModels.Count > newModels.Count)
            {
                _jtProtocolModels.RemoveAt(_jtProtocolModels.Count - 1);
            }
        }

        public void UpdateSelectedJtProgramId(int id)
        {
            // The id is stored only when the model is a JtPlayListData. For any other playlist
            // type the call does nothing.
            if (playListModel is JtPlayListData jtPlayListData)
            {
                jtPlayListData.JTProgramId = id;
            }
        }

        /// <summary>
        /// The getter builds a new command object each time it is read. Clipboard access needs an
        /// STA thread, which is why a dedicated thread is created and its apartment state is set
        /// before Start.
        /// </summary>
        public ICommand ProtocolExportCommand =>
            new DelegateCommand<object>(res =>
            {
                if (res is not TwoImageToggleButton togBtn)
                {
                    return;
                }
                var thread = new Thread(() =>
                {
                    // Dispatcher.Invoke is synchronous, so the button is disabled before the first
                    // copy attempt.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        togBtn.IsEnabled = false;
                    }));
                    var isCopySuccess = false;
                    // Makes up to 10 attempts and sleeps 50 ms after each failure. If all attempts
                    // fail, about 500 ms is spent sleeping before the failure message is shown.
                    for (var i = 0; i < 10; i++)
                    {
                        try
                        {
                            Clipboard.SetText(JtProgramProtocol);
                            isCopySuccess = true;
                        }
                        catch (Exception ex)
                        {
                            NLogHelper.LogError(LogModuleType.ApiClient, $"复制失败:" + JtProgramProtocol + ";\n", ex);
                            Thread.Sleep(50);
                            continue;
                        }
                        break;
                    }
                    // The button is re-enabled and the result toast is shown on the UI thread,
                    // whichever way the copy ended.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        togBtn.IsEnabled = true;
                        if (isCopySuccess == false)
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(KeyNames.ScreenCtl_CopyClipboard_Fail), ResultType.Failed);
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(KeyNames.ScreenCtl_CopyClipboard), ResultType.Success);
                        }
                    }));
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }, arg => true);


        /// <summary>
        /// The command is created lazily once and cached.
        /// </summary>
        public ICommand DurationChangedCommand => _durationChangedCommand ??= new DelegateCommand<object>(DurationChanged, arg => true);
        public void DurationChanged(Object obj)
        {
            //更新场景时间
            if (ProgramType.IsJtProgram())
            {
                // Only Jt programs save when a duration changes. For other program types the call
                // has no effect.
                this.SaveData(true, false);
            }
        }
    }
}
