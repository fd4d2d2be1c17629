/*
 * Part of the local program list view model: it keeps the selected program in step with the device
 * tree and the two program collections, and turns stored playlist records into list models. It
 * also renames and copies programs through a modal prompt and keeps AI status badges current. A
 * device selection may reload the list from the database, or only refresh status when the reload
 * is skipped. Rename and copy both start in ShowRenameOrCopyWin, are checked against
 * _allProgramModel and are persisted through PlayListService. AI status events carry a
 * per-playlist generation number so that an older background refresh cannot overwrite a newer one.
 */
using BLL.Program;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Models;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using Config;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.AiBeautify;
using System.Diagnostics;
using System.Windows;
using System;
using NLogHelper = Brireria.Base.Log.NLogHelper;
using LogModuleType = Brireria.Base.Log.LogModuleType;
using System.Linq;
using System.Text.RegularExpressions;
using Brireria.UI.Common.ViewModel;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Base.Uitls;
using Brireria.Core.TaskCenter;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Brireria.Base.Threading;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    public abstract partial class LocalProgramListUCViewModel : ViewModelBase
    {
        /// <summary>
        /// 当前选中节目更改
        /// </summary>
        /// <param name="programModel"></param>
        private void SelectedProgramModel(ProgramModel programModel)
        {
            // A program whose device import has finished successfully is dropped from the shared
            // task manager on selection, and the model forgets the task too, so the completed
            // import no longer stays attached to it.
            if (programModel.ImportTask != null && programModel.ImportTask.Status == ProgramImportFromDeviceTaskStatus.Success)
            {
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(programModel.ImportTask);
                programModel.ImportTask = null;
            }

            // Both PlayLists and _allProgramModel are updated because PlayLists can hold fewer
            // items (a rename under an active search removes entries from it), and a program
            // missing from one must still carry the right flag in the other.
            if (PlayLists != null)
            {
                foreach (var item in this.PlayLists)
                {
                    item.IsSelected = item.Uuid == programModel.Uuid;
                }
            }
            // Matching is by Uuid rather than by reference, so exactly the items with the chosen
            // Uuid end up selected and every other item is cleared.
            foreach (var item in this._allProgramModel)
            {
                item.IsSelected = item.Uuid == programModel.Uuid;
            }
        }

        /// <summary>
        /// 左侧设备树选中某个窗口/分区
        /// </summary>
        /// <param name="model"></param>
        protected void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model is TreeDeviceItemModel treeDeviceItemModel)
            {
                // The device is stored and handed to the partial update service before any reload,
                // so later list loading and updates work against this device.
                _deviceModel = treeDeviceItemModel.DeviceModel;
                Bll.JTTraffic.PartialUpdateService.Instance.SetDeviceModel(_deviceModel);
                // The import button is shown only when the whole config chain exists and
                // ProgramImport is true; any null link along the way collapses it.
                DeviceImportBtnVisibility = _deviceModel?.SFConfig?.ConfigInfo?.PlayManager?.ProgramImport == true ? Visibility.Visible : Visibility.Collapsed;
                ResolveAuthoritativeDeviceModel(nameof(OnTreeItemSelectChanged));
                ///判断设备是否是交通设备
                var isJtDevice = treeDeviceItemModel.DeviceModel.GetIsSupportProtocolDebugging();
                NLogHelper.LogDebug($"{this.GetHashCode()} 节目测试：OnTreeItemSelectChanged {_deviceModel?.Sn} device is JT: {isJtDevice}, IsJT: {IsJT}");

                // This is evaluated once, before UpdataPorgramList runs, so every branch below
                // acts on the same decision.
                var shouldSkipReload = ShouldSkipProgramListReloadForCurrentDevice();

                ///当选中的是交通设备并且当前在交通管理界面下，则加载交通设备
                if (isJtDevice && IsJT)
                {
                    /// 如果当前选择的是jt设备则需要判断是否获取了节目列表，如果没有获取到则需要主动调用获取节目列表
                    UpdataPorgramList();

                    // 如果节目列表由 ViewModel 内部逻辑（如 PartialUpdateService）触发，
                    // 则跳过重新从数据库加载，避免覆盖更新后的状态
                    if (!shouldSkipReload)
                    {
                        // The list is reloaded only when the device's traffic capability matches
                        // the current mode (traffic device in traffic view, or ordinary device in
                        // normal view); a mismatched pair loads nothing here.
                        this.LoadPlayListFromDB();
                    }
                }

                ///当设备不是交通设备并且在正常播控下则加载数据
                if (!isJtDevice && !IsJT)
                {
                    if (!shouldSkipReload)
                    {
                        this.LoadPlayListFromDB();
                    }
                }

                // When the reload is skipped, the list already on screen is kept, but AI badges
                // and the resolution hint are recomputed because the device itself has changed.
                if (shouldSkipReload)
                {
                    RefreshAllProgramAiStatus();
                    RefreshResolutionTipForCurrentSelection();
                }
            }
        }
        #region 加载节目列表功能

        /// <summary>
        /// 根据数据库查询结果转换为列表模型
        /// </summary>
        /// <param name="playListDatas"></param>
        /// <returns></returns>
        protected List<ProgramModel> ProgramModelsByDB(List<PlayListData> playListDatas)
        {
            // Null and empty input both give a fresh empty list, never null.
            if (playListDatas == null || !playListDatas.Any())
            {
                return new List<ProgramModel>();
            }

            // 并行转换节目模型以提高性能
            return playListDatas.AsParallel()
                .Select(ConvertToProgramModel)
                .OrderByDescending(x => x.DesktopUpdatetime)
                .ToList();
        }

        /// <summary>
        /// 将播放列表数据转换为节目模型
        /// </summary>
        /// <param name="playListData"></param>
        /// <returns></returns>
        private ProgramModel ConvertToProgramModel(PlayListData playListData)
        {
            // An import task already held in memory wins; a task is rebuilt from the persisted
            // fields only when none is found, the stored status is nonzero and the importing
            // device's Sn is present.
            var importTask = NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.FindTask(playListData.Uuid);

            if (importTask == null && playListData.ImportTaskStatus != 0 && !string.IsNullOrEmpty(playListData.ImportBySn))
            {
                importTask = new ProgramImportFromDeviceTask(playListData.ImportBySn, playListData.Uuid,
                    playListData, programId: playListData.ProgramId,
                    (ProgramImportFromDeviceTaskStatus)playListData.ImportTaskStatus, (ProgramImportFromDeviceFailCode)playListData.ImportTaskFailCode);

                // A persisted task whose status value is 1 or 2 is recreated as Failure with
                // AppForceExit before it is registered, so it appears as a failed import.
                if (playListData.ImportTaskStatus == 1 || playListData.ImportTaskStatus == 2)
                {
                    importTask.Status = ProgramImportFromDeviceTaskStatus.Failure;
                    importTask.FailCode = ProgramImportFromDeviceFailCode.AppForceExit;
                }

                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTaskRecord(importTask);
            }

            var playListModel = new ProgramModel(playListData.Name, playListData.DesktopUpdatetime,
                (int)playListData.Width, (int)playListData.Height, playListData.Uuid,
                playListData.DesktopCreatetime, playListData.OwnFileSize)
            {
                Size = playListData.OwnFileSize,
                DesktopUpdatetime = playListData.DesktopUpdatetime,
                RightButtonAction = RightButtonPlayList,
                RenameSaveAction = RenamePlayListModel,
                IsJTProgram = playListData.ProgramType.IsJtProgram(),
                ImportTask = importTask
            };

            if (playListData.ProgramType.IsJtProgram())
            {
                // The traffic program id is taken from a JtPlayListData value of 1 or more,
                // otherwise from JTProgramIdFromDb if that is 1 or more, otherwise 1. For example,
                // JTProgramId 0 with JTProgramIdFromDb 5 gives 5, and both 0 gives 1.
                playListModel.JTProgramId = playListData is JtPlayListData jtData && jtData.JTProgramId >= 1
                    ? jtData.JTProgramId
                    : playListData.JTProgramIdFromDb >= 1
                        ? playListData.JTProgramIdFromDb
                        : 1;
            }

            playListModel.TotalDuration = playListData.TotalDuration;
            return playListModel;
        }

        /// <summary>
        /// 刷新搜索结果
        /// </summary>
        protected void RefreshInterfaceDisplay(bool isSelected = true, string oldSelectedProgramUuid = null)
        {
            var refreshSw = Stopwatch.StartNew();
            var sn = DeviceModel?.Sn ?? "-";
            // With isSelected false the current selection is left untouched and only the
            // empty-search hint is recomputed.
            if (isSelected)
            {
                if (PlayLists?.Count > 0)
                {
                    var oldProgram = SelectedProgram;
                    if (string.IsNullOrWhiteSpace(oldSelectedProgramUuid))
                    {
                        // Without a remembered Uuid the first entry becomes selected; with one,
                        // the matching entry is restored, and if it is gone the first entry is
                        // used instead.
                        SelectedProgram = PlayLists[0];
                    }
                    else
                    {
                        SelectedProgram = PlayLists.FirstOrDefault(x => x.Uuid == oldSelectedProgramUuid) ?? PlayLists.FirstOrDefault();
                    }
                    NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList RefreshInterfaceDisplay segment=afterResolveSelection elapsedMs={refreshSw.ElapsedMilliseconds} sn={sn} selectedUuid={SelectedProgram?.Uuid ?? "-"}");
                    // Listeners are always told about the change, even when the same program stays
                    // selected, so code that depends on the selection is rerun after every
                    // refresh.
                    OnProgramSelectedChanged(oldProgram, SelectedProgram);
                    NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList RefreshInterfaceDisplay segment=afterOnProgramSelectedChanged elapsedMs={refreshSw.ElapsedMilliseconds} sn={sn} selectedUuid={SelectedProgram?.Uuid ?? "-"}");
                }
                else
                {
                    // An empty or null list clears the selection and notifies listeners with null
                    // as the new program.
                    var oldSelectedProgram = SelectedProgram;
                    SelectedProgram = null;
                    NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList RefreshInterfaceDisplay segment=afterResolveSelection elapsedMs={refreshSw.ElapsedMilliseconds} sn={sn} selectedUuid=-");
                    OnProgramSelectedChanged(oldSelectedProgram, null);
                    NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList RefreshInterfaceDisplay segment=afterOnProgramSelectedChanged elapsedMs={refreshSw.ElapsedMilliseconds} sn={sn} selectedUuid=-");
                }
            }

            // 显示搜索到处没有节目文本
            IsShowSearchNoneText = !string.IsNullOrWhiteSpace(this.SearchText) && this.PlayLists?.Any(x => x.Visibility == Visibility.Visible) == false;
            // The hint needs non-blank search text and a non-null PlayLists with no visible item;
            // a null PlayLists makes the comparison null == false, which is false, so the hint
            // stays hidden.
            NLogHelper.LogInfo(LogModuleType.Program, $"[PerfTiming] LocalProgramList RefreshInterfaceDisplay end elapsedMs={refreshSw.ElapsedMilliseconds} sn={sn} isSelected={isSelected}");
        }
        /// <summary>
        /// 子分组update 父集数据 更新 桌面保存时间
        /// </summary>
        public void SceneDataChanged()
        {
            if (SelectedProgram == null) return;
            // The record is read again from the service, because the scene edit changed the stored
            // data and not the list model.
            var plData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(SelectedProgram.Uuid);
            if (plData != null)
            {
                SelectedProgram.DesktopUpdatetime = plData.DesktopUpdatetime;
                // The file size is recalculated before OwnFileSize is read; reversing these two
                // steps would show the old size.
                plData.UpdateOwnFileSize();
                SelectedProgram.Size = plData.OwnFileSize;
                SelectedProgram.TotalDuration = Utils.GetTotalDurationByPlayListData(plData, false);
            }
        }
        #endregion

        #region  重命名功能
        private void ShowRenameOrCopyWin(bool isRename = true, bool isPage = false, string uuid = "", string programName = "")
        {
            // Page-level items cannot be renamed or copied here; the failure message is shown and
            // no dialog opens.
            if (isPage)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failed);
                return;
            }

            // The prompt is owned by the main window and sized to cover it.
            var renamePage = new GeneralPromptBox
            {
                Owner = Application.Current.MainWindow,
                ResizeMode = ResizeMode.CanResize,
                Width = Application.Current.MainWindow.ActualWidth,
                Height = Application.Current.MainWindow.ActualHeight,
            };

            if (renamePage.DataContext is GeneralPromptBoxViewModel vm)
            {
                // One result object is shared by every validation call of this dialog, and each
                // keystroke check overwrites IsVerificationPassed before returning it.
                CustomVerificationResult verificationResult = new CustomVerificationResult
                {
                    ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists"),
                };

                if (isRename)
                {
                    vm.Title = ResourceDictionaryManager.GetResource("Text_Device_Rename");
                    vm.TextBoxText = programName;
                    vm.TextBoxCustomVerification = (res) =>
                    {
                        // Passing the current name as rename lets the user keep the unchanged name
                        // without the check failing.
                        verificationResult.IsVerificationPassed = !ProgramNameIsExist(res, programName);
                        return verificationResult;
                    };
                }
                else
                {
                    vm.Title = ResourceDictionaryManager.GetResource("Common_Copy_Text");
                    vm.SecondTitle = ResourceDictionaryManager.GetResource("DeviceProgram_Name");
                    vm.SecondHeadVisibility = true;
                    // The copy dialog starts with a generated unique name, such as the source name
                    // plus the duplicate text and the next free number.
                    vm.TextBoxText = CreateCopyPlayListDataName(programName);
                    vm.TextBoxCustomVerification = (res) =>
                    {
                        // No name is exempt for a copy, so any name already used by a program is
                        // rejected.
                        verificationResult.IsVerificationPassed = !ProgramNameIsExist(res);
                        return verificationResult;
                    };
                }

                // Only OK commits, and the final text box text is used, not the suggested one; if
                // the DataContext is not the expected view model, the dialog still opens but
                // nothing can be committed.
                vm.CallBack = (res) =>
                {
                    if (res == GeneralPromptBoxResultType.OK)
                    {
                        ShowRenameOrCopyWinConfirm(uuid, vm.TextBoxText, isRename, isPage);
                    }
                };
            }
            renamePage.ShowDialog();
        }

        /// <summary>
        /// 根据名称 判断是否存在子
        /// </summary>
        /// <param name="name"></param>
        /// <param name="rename"></param>
        /// <returns></returns>
        private bool ProgramNameIsExist(string name, string rename = "")
        {
            // The check runs against _allProgramModel, so names hidden by the current search still
            // count as taken.
            return this._allProgramModel.Any(x => x.Name == name) && name != rename;
        }

        /// <summary>
        /// 重命名或复制确认操作...
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="newName"></param>
        /// <param name="isRename"></param>
        /// <param name="isPage"></param>
        private void ShowRenameOrCopyWinConfirm(string uuid, string newName, bool isRename = true, bool isPage = false)
        {
            if (isPage)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failed);
                return;
            }

            // Success messages are shown inside the rename and copy methods; this method reports
            // only failures, including an empty uuid.
            if (!string.IsNullOrEmpty(uuid) && RenameOrCopyPlayListData(uuid, newName, isRename))
            {
                return;
            }
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failed);
        }

        /// <summary>
        /// 重命名或复制播放列表
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="newName"></param>
        /// <param name="isRename"></param>
        /// <returns></returns>
        private bool RenameOrCopyPlayListData(string uuid, string newName, bool isRename = true)
        {
            // The program is looked up in PlayLists, not _allProgramModel, so it must currently be
            // listed.
            var playlist = this.PlayLists?.FirstOrDefault(x => x.Uuid == uuid);

            if (playlist != null && !string.IsNullOrEmpty(newName))
            {
                var playListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playlist.Uuid);
                if (playListData != null)
                {
                    // The new name is written to the loaded record before branching, so a copy is
                    // made from a record that already carries the name the user chose.
                    playListData.Name = newName;
                    if (isRename)
                    {
                        return RenamePlayListData(playListData, playlist, newName);
                    }
                    else
                    {
                        return CopyPlayListData(playListData, playlist);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 重命名节目
        /// </summary>
        /// <param name="playListData"></param>
        /// <param name="playlist"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        private bool RenamePlayListData(PlayListData playListData, ProgramModel playlist, string newName)
        {
            // The list model is renamed only after the service has stored the change; if storing
            // fails, the model keeps its old name and false is returned.
            if (NormalSingleton<PlayListService>.Instance.UpdatePlayList(playListData))
            {
                playlist.Name = newName;
                //可能需要根据搜索的内容 隐藏节目
                if (!string.IsNullOrWhiteSpace(SearchText) && !playlist.Name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase))
                {
                    // A renamed program stays listed if the search text appears in its name
                    // (current culture, case ignored) or in its "width*height" text (case
                    // sensitive). For example, 1920 by 1080 gives "1920*1080", which keeps it
                    // listed for the search "1080".
                    var resolutionText = playlist.Width + "*" + playlist.Height;
                    if (!resolutionText.Contains(SearchText))
                    {
                        this.PlayLists?.Remove(playlist);
                    }
                }
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 复制节目
        /// </summary>
        /// <param name="playListData"></param>
        /// <param name="playlist"></param>
        /// <returns></returns>
        private bool CopyPlayListData(PlayListData playListData, ProgramModel playlist)
        {
            // The source Uuid and scene Uuids are captured before CopyPlayList, because
            // playListData is passed by ref and its Uuid is afterwards used to fetch the copy.
            var sourcePlUuid = playlist.Uuid;
            var oldSceneUuids = playListData.SceneItems.Select(s => s.Uuid.ToString()).ToList();
            if (NormalSingleton<PlayListService>.Instance.CopyPlayList(ref playListData))
            {
                var newPlayListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListData.Uuid);
                if (newPlayListData != null)
                {
                    TrackProgramManagement(ProgramManagementOperationType.复制节目, newPlayListData.Name, true, "", "", 0, 0, "自定义");
                    var newSceneUuids = newPlayListData.SceneItems.Select(s => s.Uuid.ToString()).ToList();
                    // The AI beautify hook receives the source and copy playlist Uuids with their
                    // scene Uuid lists taken before and after the copy.
                    AiBeautifyListLifecycleHooks.AfterCopyPlayList(sourcePlUuid, oldSceneUuids, newPlayListData.Uuid, newSceneUuids);

                    // Width, height and duration come from the source model; Size and timestamps
                    // come from the stored copy, so the constructor's size argument is replaced at
                    // once.
                    var playListModel = new ProgramModel(newPlayListData.Name, newPlayListData.DesktopUpdatetime, playlist.Width, playlist.Height, newPlayListData.Uuid, newPlayListData.DesktopCreatetime,playlist.Size)
                    {
                        TotalDuration = playlist.TotalDuration,
                        Size = newPlayListData.OwnFileSize,
                        DesktopUpdatetime = newPlayListData.DesktopUpdatetime,
                        RightButtonAction = this.RightButtonPlayList,
                        RenameSaveAction = this.RenamePlayListModel,
                        ImportTask = NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.FindTask(newPlayListData.Uuid)
                    };

                    if (newPlayListData is JtPlayListData jtData)
                    {
                        playListModel.IsJTProgram = true;
                        playListModel.JTProgramId = jtData.JTProgramId;
                    }

                    playListModel.IsRelatedPrograms = true;
                    NLogHelper.LogInfo("复制节目更新关联关系");
                    // This relies on DeviceModel being set, since its Sn is read directly.
                    RelatedProgram(DeviceModel.Sn, playListModel.Uuid, false);
                    // The copy is put first in both collections so that the two stay in step.
                    this.PlayLists?.Insert(0, playListModel);
                    this._allProgramModel.Insert(0, playListModel);

                    CopyThumbnail(playlist.Uuid, newPlayListData.Uuid);
                    ClearSearch();
                    // Called without a remembered Uuid, the refresh selects whatever is first in
                    // PlayLists after the search has been cleared.
                    RefreshInterfaceDisplay();
                    RefreshAiBeautifyContextLocks();

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"), ResultType.Success);
                    return true;
                }
                else
                {
                    // Both failure paths record the same tracking event under the source program's
                    // name, whether the copy itself failed or the copied record could not be read
                    // back.
                    TrackProgramManagement(ProgramManagementOperationType.复制节目, playlist.Name, false, "复制节目失败", "", 0, 0, "自定义");
                }
            }
            else
            {
                TrackProgramManagement(ProgramManagementOperationType.复制节目, playlist.Name, false, "复制节目失败", "", 0, 0, "自定义");
            }
            return false;
        }

        /// <summary>
        /// 复制节目的缩略图
        /// </summary>
        /// <param name="oldProgramUuid"></param>
        /// <param name="newProgramUuid"></param>
        private void CopyThumbnail(string oldProgramUuid, string newProgramUuid)
        {
            var oldPath = CommonFolderHelper.GetProgramThumbnailPath(oldProgramUuid);
            var newPath = CommonFolderHelper.GetProgramThumbnailPath(newProgramUuid);
            // Thumbnails are kept in a folder per program Uuid, so the whole folder is copied to
            // the new Uuid's location.
            FileHelper.CopyFolder(oldPath, newPath);
        }

        private string CreateCopyPlayListDataName(string name = "")
        {
            // When PlayLists is null the name comes back unchanged, without the duplicate text or
            // number.
            if (PlayLists != null)
            {
                name = name + "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
                List<int> suffixList = new List<int>();

                foreach (var item in this._allProgramModel)
                {
                    // Only names that are the prefix followed by a positive integer count. For
                    // example, "A_D", "A_D1" and "A_D3" give the suffixes "", 1 and 3; only 1 and
                    // 3 count, so the result is "A_D4" (with D standing for the duplicate text).
                    // Negative or non-numeric tails are skipped.
                    if (int.TryParse(GetSuffixAfterPrefix(item.Name, name), out var res) && res > 0)
                    {
                        suffixList.Add(res);
                    }
                }
                if (suffixList.Count > 0)
                {
                    name += (suffixList.Max() + 1).ToString();
                }
                else
                {
                    name += 1.ToString();
                }
            }
            return name;
        }

        public static string GetSuffixAfterPrefix(string input, string prefix)
        {
            // The prefix is escaped so that characters in program names are matched literally, and
            // ^ anchors it at the start; because "." stops at a newline, the captured tail ends at
            // the first line break.
            string pattern = "^" + Regex.Escape(prefix) + "(.*)";
            try
            {
                // The one-second timeout limits matching time; a timeout or any other exception is
                // logged and the method returns an empty string.
                var match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
                if (match.Success && match.Groups.Count > 1)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("GetSuffixAfterPrefix Exception", ex);
            }

            return string.Empty;
        }
        #endregion

        #region 公共功能


        /// <summary>
        /// 清理加载状态
        /// </summary>
        private void ClearSearch()
        {
            SearchText = string.Empty;
        }
        #endregion

        /// <summary>
        /// 更新节目列表（由各子类实现）
        /// </summary>
        public virtual void UpdataPorgramList() { }

        public virtual void OnLoaded(TreeDeviceItemModel deviceItemModel)
        {
            // The tree selection is applied before the AI subscription starts, so the first status
            // events find the list of the chosen device.
            OnTreeItemSelectChanged(deviceItemModel);
            EnsureAiStatusSubscription();
        }

        public virtual void OnUnLoad()
        {
            RemovePlayListRefreshSubscription();
            RemoveAiStatusSubscription();
        }

        protected void EnsureAiStatusSubscription()
        {
            // The flag keeps repeated load and unload calls from subscribing twice or
            // unsubscribing a handler that is not subscribed.
            if (_aiStatusSubscribed)
            {
                return;
            }

            global::Base.MessageCenter.MessageCenter.Instance.Subscribe("AiProgramStatusChanged", OnAiProgramStatusChanged);
            _aiStatusSubscribed = true;
        }

        protected void RemoveAiStatusSubscription()
        {
            if (!_aiStatusSubscribed)
            {
                return;
            }

            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("AiProgramStatusChanged", OnAiProgramStatusChanged);
            _aiStatusSubscribed = false;
        }

        private void OnAiProgramStatusChanged(object sender, global::Base.MessageCenter.MessageEventArgs message)
        {
            // The message must carry the playlist Uuid as a non-blank string; anything else is
            // ignored.
            if (message.Data is not string playListUuid || string.IsNullOrWhiteSpace(playListUuid))
            {
                return;
            }

            // Only programs currently in PlayLists are refreshed, so events for hidden or unknown
            // playlists do nothing.
            var target = PlayLists?.FirstOrDefault(x => x.Uuid == playListUuid);
            if (target == null)
            {
                return;
            }

            // Each event gets a new, increasing number that is stored per Uuid. For example, two
            // quick events for the same playlist record 5 and then 6, so the refresh started with
            // 5 is dropped when it finishes.
            var generation = ++_aiStatusRefreshGenerationSeq;
            _aiStatusRefreshGenerations[playListUuid] = generation;
            RefreshProgramAiStatus(target);
        }

        private void RefreshProgramAiStatus(ProgramModel target)
        {
            // A Uuid with no recorded number uses 0; in that case the later stale check finds no
            // entry and the result is always applied.
            var generation = _aiStatusRefreshGenerations.TryGetValue(target.Uuid, out var current)
                ? current
                : 0L;

            (AiProgramStatusDto Status, IReadOnlyDictionary<string, string> PageMap)? result = null;
            // The service call and the page name map are built off the calling thread; their
            // result is passed through the captured local, and the bool only says whether a status
            // feed service existed.
            TaskAsyncHelper.Run(() =>
                {
                    var feedService = AiBeautifyServices.AiStatusFeed;
                    if (feedService == null)
                    {
                        return false;
                    }

                    var status = feedService.GetProgramStatusAsync(target.Uuid).ConfigureAwait(false).GetAwaiter().GetResult();
                    var pageMap = TryBuildPageNameMap(target.Uuid, null);
                    result = (status, pageMap);
                    return true;
                },
                ok =>
                {
                    // A missing feed service or a result that was never set ends the refresh
                    // without touching the model.
                    if (!ok || result == null)
                    {
                        return;
                    }
                    // If a newer event has replaced this refresh's number, the older result is
                    // logged and dropped so that it cannot overwrite newer status.
                    if (_aiStatusRefreshGenerations.TryGetValue(target.Uuid, out var latest) && latest != generation)
                    {
                        NLogHelper.LogDebug(
                            LogModuleType.Program,
                            $"【AiStatus】Drop stale refresh pl={target.Uuid} gen={generation} current={latest}");
                        return;
                    }
                    ApplyAiStatus(target, result.Value.Status, result.Value.PageMap);
                });
        }
    }
}
