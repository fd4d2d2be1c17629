/*
 * Handles the left program list: what happens when the selection changes, search and size
 * filtering, right-click actions, renaming and exporting several programs at once. A selection
 * change looks up the stored playlist data and queues the edit page load on the WPF dispatcher.
 * When the queued load runs, it checks the selection again and skips a selection that is no longer
 * current. Changing the search text refreshes the list view and then puts back the selected item.
 * Batch export runs BatchPlayListExportBLL through TaskAsyncHelper behind a modal progress window
 * that can be cancelled.
 */
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using DelegateCommand = Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    public abstract partial class LocalProgramListUCViewModel : ViewModelBase
    {
        /// <summary>
        /// Reacts to a new SelectedProgram. With nothing selected, it only resets the edit page
        /// when the list is empty. A selection that is missing from PlayLists, or that has no
        /// stored data, stops after logging. Otherwise it calls SelectedProgramModel and queues the
        /// page load. Each exit writes a PerfTiming log line with the elapsed time.
        /// </summary>
        private void SelectionChanged()
        {
            // Times only the synchronous part; the queued load logs its begin and end without an
            // elapsed time.
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            // The device serial is read once for the log lines, and is "-" when no device is set.
            var snTiming = DeviceModel?.Sn ?? "-";
            if (SelectedProgram == null)
            {
                // A null selection while the list still has items leaves the current edit page as
                // it is.
                if (PlayLists == null || PlayLists.Count == 0)
                {
                    ClearLoadRecord();
                    LoadEditPageAsync(null, SceneDataChanged);
                }
                NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged end outcome=selectedNull elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming);
                return;
            }
            if (PlayLists == null || !PlayLists.Any(x => x.Uuid == SelectedProgram.Uuid))
            {
                NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged end outcome=selectedNotInList elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming);
                return;
            }
            // The data is read before SelectedProgramModel is called, and SelectedProgramModel
            // still runs when the data is null; only the page load is skipped.
            PlayListData tempPlayListData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(SelectedProgram.Uuid);
            NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged segment=afterGetPlayListDataByUuid hasData=" + (tempPlayListData != null) + " elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming + " progUuid=" + SelectedProgram.Uuid);
            SelectedProgramModel(SelectedProgram);
            NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged segment=afterSelectedProgramModel elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming + " progUuid=" + SelectedProgram.Uuid);
            if (tempPlayListData == null)
            {
                NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged end outcome=noPlayListData elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming + " progUuid=" + SelectedProgram.Uuid);
                return;
            }
            // Copied into locals so the queued lambda captures fixed values: page index 0 and no
            // page uuid.
            const int editLoadPageIndex = 0;
            Guid? editLoadPageUuid = null;
            // Remembers which program the load was queued for, so the callback can tell if the
            // selection has moved on.
            string scheduledUuid = SelectedProgram.Uuid;
            int pageIndexCopy = editLoadPageIndex;

            // Background priority runs below input and render work. If the user picks another
            // program before this runs, the uuid check inside returns early, so only the latest
            // selection is loaded.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged LoadEditPage begin sn=" + (DeviceModel?.Sn ?? "-") + " progUuid=" + (SelectedProgram?.Uuid ?? "-") + " scheduledUuid=" + scheduledUuid);

                if (SelectedProgram?.Uuid != scheduledUuid)
                {
                    NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged LoadEditPage end outcome=skipStaleSelection sn=" + (DeviceModel?.Sn ?? "-") + " scheduledUuid=" + scheduledUuid + " currentUuid=" + (SelectedProgram?.Uuid ?? "-"));
                    return;
                }
                // The list and the data are checked again because either can change between
                // queuing and running; the data is read fresh rather than reused from
                // tempPlayListData.
                if (PlayLists == null || !PlayLists.Any(x => x.Uuid == scheduledUuid))
                {
                    NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged LoadEditPage end outcome=skipNoProgram sn=" + (DeviceModel?.Sn ?? "-"));
                    return;
                }
                PlayListData temp = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(scheduledUuid);
                if (temp == null)
                {
                    NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged LoadEditPage end outcome=noPlayListData sn=" + (DeviceModel?.Sn ?? "-") + " progUuid=" + scheduledUuid);
                    return;
                }
                LoadEditPageAsync(temp, SceneDataChanged, pageIndexCopy, editLoadPageUuid);
                NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged LoadEditPage end sn=" + (DeviceModel?.Sn ?? "-") + " progUuid=" + scheduledUuid);
            }, DispatcherPriority.Background);
            // This elapsed time covers the work up to queuing the load, not the load itself.
            NLogHelper.LogInfo(LogModuleType.UIDebugBtn, "[PerfTiming] LocalProgramList SelectionChanged segment=afterScheduleLoadEditPage elapsedMs=" + swTotal.ElapsedMilliseconds + " sn=" + snTiming + " progUuid=" + SelectedProgram.Uuid);
        }

        public bool IsShowSearchNoneText
        {
            get => _isShowSearchNoneText;
            set => SetProperty(ref _isShowSearchNoneText, value);
        }

        public bool IsShowSearchBtn
        {
            get => _isShowSearchBtn;
            set => SetProperty(ref _isShowSearchBtn, value);
        }

        public bool IsShowSearchText
        {
            get => _isShowSearchText;
            set => SetProperty(ref _isShowSearchText, value);
        }

        public bool IsShowProgramNone
        {
            get => _isShowProgramNone;
            set => SetProperty(ref _isShowProgramNone, value);
        }

        public bool IsShowOtherProgram
        {
            get => _isShowOtherProgram;
            set => SetProperty(ref _isShowOtherProgram, value);
        }

        public bool IsShowCurrentProgram
        {
            get => _isShowCurrentProgram;
            set => SetProperty(ref _isShowCurrentProgram, value);
        }
        /// <summary>
        /// 是否可添加节目单
        /// </summary>
        public bool AddButtonIsEnable
        {
            get => _addButtonIsEnable;
            set => SetProperty(ref _addButtonIsEnable, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Re-filters only when SetProperty reports a change, so assigning the same text
                // again does nothing.
                if (SetProperty(ref _searchText, value)) RefreshPlaylists();
            }
        }

        /// <summary>
        /// 刷新 PlayLists 的视图过滤器
        /// </summary>
        public void RefreshPlaylists()
        {
            // The uuid, not the object, is kept so the matching item can be found again after the
            // view refresh.
            var selectedUuid = SelectedProgram?.Uuid;
            _itemsView?.Refresh();
            // Filter 刷新后 WPF ListView 会把 SelectedItem 清空，必须把 VM 侧选中项同步回去
            if (selectedUuid != null)
            {
                var prevSelected = SelectedProgram;
                // Searches the source collection, not the filtered view, so an item hidden by the
                // filter is still found. The result is null only when the uuid is no longer in
                // PlayLists.
                SelectedProgram = PlayLists?.FirstOrDefault(r => r.Uuid == selectedUuid);
                // Called with the old and new item even when they are the same object.
                OnProgramSelectedChanged(prevSelected, SelectedProgram);
            }
        }

        /// <summary>
        /// Filter predicate for the list view: items that are not ProgramModel always pass. An
        /// empty search matches every item. Otherwise the name is compared case-insensitively,
        /// while width, height and "W*H" are plain substring tests. Example: "1920" matches a
        /// 1920×1080 program through its width, and "1920*1080" matches it through the combined
        /// form.
        /// </summary>
        private bool SetProgramModelVisibility(object obj)
        {
            if (!(obj is ProgramModel programModel))
                return true;

            bool nameMatch = true;
            if (!string.IsNullOrEmpty(SearchText))
            {
                nameMatch = programModel.Name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase) ||
                            programModel.Width.ToString().Contains(SearchText) ||
                            programModel.Height.ToString().Contains(SearchText) ||
                            $"{programModel.Width}*{programModel.Height}".Contains(SearchText);
            }
            
            // With no device, both comparisons are false, so curSize is false. In that case
            // IsOther lets every program through and IsCurrent lets none through.
            bool curSize = programModel.Width == DeviceModel?.Width && programModel.Height == DeviceModel?.Height;
            // IsAll passes every size whatever the other two flags are.
            bool sizeFilter = IsAll || (IsOther && !curSize) || (IsCurrent && curSize);

            return nameMatch && sizeFilter;
        }

        /// <summary>
        /// 刷新 AI 美化占位卡「是否允许右键菜单操作」
        /// </summary>
        public void RefreshAiBeautifyContextLocks()
        {
            // For each list item, asks whether it is locked by AI beautify and sets whether its
            // context-menu actions are enabled.
            if (PlayLists == null)
                return;
            foreach (var item in PlayLists)
            {
                bool locked = AiBeautifyListLockHelper.TryQueryHasLocking(item.Uuid, null);
                item.AreContextMenuActionsEnabled = AiBeautifyListLockHelper.ComputeEnabled(locked);
            }
        }

        /// <summary>
        /// Maps the action code: 0 copy, 1 delete, 2 rename, 4 export, 5 U-disk play. Any other
        /// code, 3 included, goes to RightButtonPlayListAction, and nothing happens when that is
        /// null. Only the export is awaited.
        /// </summary>
        private async Task RightButtonPlayList(string uuid, int type, string name)
        {
            if (type == 2)
            {
                RenamePlayList(uuid, name);
            }
            else if (type == 1)
            {
                // Delete on an item that is part of the current multi-selection deletes every
                // selected item; otherwise only the clicked item is deleted.
                if (IsMultiSelect && CheckIsMultiSelected(uuid))
                {
                    DeletePlayLists();
                }
                else
                {
                    DeletePlayList(uuid, name);
                }
            }
            else if (type == 0)
            {
                CopyPlayList(uuid, name);
            }
            else if (type == 4)
            {
                await ExportPlayList(uuid, name);
            }
            else if (type == 5)
            {
                UDiskPlay(uuid, name);
            }
            else
            {
                RightButtonPlayListAction?.Invoke(uuid, type, name);
            }
        }
        /// <summary>
        /// 取消重命名
        /// </summary>
        private void ResetPlayListName()
        {
            // Puts back the name saved by RenamePlayList. A saved name that is empty or only
            // whitespace is not restored.
            if (_renameProgramModel != null && !string.IsNullOrWhiteSpace(_renamePlayListName))
                _renameProgramModel.Name = _renamePlayListName;
        }

        /// <summary>
        /// Puts the item into edit mode and saves its old name and model so ResetPlayListName can
        /// restore them. An unknown uuid does nothing.
        /// </summary>
        public void RenamePlayList(string uuid,string name)
        {
            var selectedItem = PlayLists?.FirstOrDefault(x=>x.Uuid == uuid);
            if (selectedItem != null)
            {
                selectedItem.IsEdit = true;
                _renamePlayListName = name;
                _renameProgramModel = selectedItem;
            }
        }

        /// <summary>
        /// Commits a rename. It does nothing when the uuid is unknown or the name is unchanged. The
        /// checks run in this order: empty name, allowed characters and length, duplicate name
        /// within the same program type, then a name made only of symbols. Each failure restores
        /// the old name and shows a message.
        /// </summary>
        private void RenamePlayListModel(string Uuid, string newName)
        {
            PlayListData existingModel =
                NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(Uuid);
            if (existingModel == null || existingModel.Name == newName) return;
            NLogHelper.LogInfo("重命名节目更新关联关系");
            // This runs before the name is checked, so even a rejected name updates the links.
            // With no device set, the links are left as they are.
            if (DeviceModel != null) RelatedProgram(DeviceModel.Sn, Uuid, true);

            if (string.IsNullOrEmpty(newName))
            {
                ResetPlayListName();
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"),
                    ResultType.Failed);
                return;
            }
            // Allows letters, digits, combining marks, space and ~!@#$^&-_+=. with a length of 1
            // to 64. Example: "Hall A-1" passes, "a/b" fails on the slash, and a 65-character name
            // fails on length.
            bool isLegal = RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$");
            if (!isLegal)
            {
                ResetPlayListName();
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Common_RenameFailed"),
                    ResultType.Failed);
                return;
            }
            if (NormalSingleton<PlayListService>.Instance.CheckProgramNameIsExists(existingModel.ProgramType, newName))
            {
                ResetPlayListName();
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"),
                    ResultType.Failed);
                return;
            }
            // Example: "---" passes the character pattern but is rejected here, because every
            // character is punctuation or a symbol.
            if (RegexHelper.IsTryMatch(newName, @"^[\p{P}\p{S}]+$"))
            {
                ResetPlayListName();
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"),
                    ResultType.Failed);
                return;
            }
            existingModel.Name = newName;
            bool isSucc = NormalSingleton<PlayListService>.Instance.UpdatePlayList(existingModel);
            if (isSucc)
            {
                // Runs only after the playlist itself is saved, and renames the schedule entries
                // linked to its uuid. RenamePlayListNameAction fires only when both updates
                // succeed. If this step fails, the failure message is shown while the playlist
                // keeps its new name.
                if (NormalSingleton<Schedule2PlayListService>.Instance.UpdateScheduleNamesByPlaylistUuid(
                            existingModel.Uuid, existingModel.Name))
                {
                    RenamePlayListNameAction?.Invoke(existingModel.Uuid, existingModel.Name);
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"));
                }
                else
                {
                    NLogHelper.LogError("Device_RenameFailed！UpdateScheduleNamesByPlaylistUuid error");
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Failed);
                }
            }
            else
            {
                NLogHelper.LogError("Device_RenameFailed！UpdatePlayList error");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),ResultType.Failed);
            }
        }

        public void CopyPlayList(string uuid,string name)
        {
            // Copying opens the same window as renaming, with both flags false.
            ShowRenameOrCopyWin(false, false, uuid, name);
        }

        /// <summary>
        /// Created on first use and always executable.
        /// </summary>
        public ICommand BatchExportPlayListCommand =>
    _batchExportPlayListCommand ?? (_batchExportPlayListCommand = new DelegateCommand(OnBatchExportPlayList, _ => true));

        private void OnBatchExportPlayList(object obj)
        {
            // Only programs that are selected, imported successfully and not JT are included. With
            // fewer than two, it returns without any message.
            List<ProgramModel> selectedPrograms = PlayLists?.Where(x => x.IsSelected && x.IsImportSuccess && !x.IsJTProgram).ToList();
            if (selectedPrograms == null || selectedPrograms.Count < 2)
            {
                return;
            }

            CommonOpenFileDialog dialog = new CommonOpenFileDialog()
            {
                AllowNonFileSystemItems = true,
                IsFolderPicker = true,
                Multiselect = false
            };
            dialog.Title = ResourceDictionaryManager.GetResource("Program_EditExport");

            string lastExportPath = GetLastExportPath();
            dialog.InitialDirectory = lastExportPath;
            // The folder picker opens at the last export path; closing it without OK ends the
            // export.
            if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            string selectedPath = dialog.FileName;
            if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
            {
                NLogHelper.LogError("selectedPath unvalid");
                return;
            }
            // The path is saved only after it is checked, so the next export opens here.
            SaveLastExportPath(selectedPath);

            ExcuteBatchExportPlayList(selectedPrograms, selectedPath);
        }

        private void ExcuteBatchExportPlayList(List<ProgramModel> selectedPrograms, string selectedPath)
        {
            // Programs whose stored data is no longer found are dropped, so the two-item minimum
            // is checked again on what remains.
            List<PlayListData> playlistDatas = selectedPrograms
                .Select(p => NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(p.Uuid))
                .Where(p => p != null)
                .Cast<PlayListData>()
                .ToList();
            if (playlistDatas.Count < 2)
            {
                return;
            }

            int totalItems = playlistDatas.Count;
            ProgressWindow progressWindow = new ProgressWindow();
            progressWindow.WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport");
            // The progress text starts at 0 of totalItems.
            UpdateImportExportProgressText(progressWindow, true, true, 0, totalItems);
            progressWindow.IsCancelButtonVisible = true;
            CancellationTokenSource cts = new CancellationTokenSource();
            ImportExportProgressUiUpdater progressUpdater =
                new ImportExportProgressUiUpdater(progressWindow, true, true);
            // The cancel button asks for confirmation first. Only confirming calls
            // ConfirmCancelImportExport with this token source; closing the dialog lets the export
            // go on.
            progressWindow.CancelCommand = new RelayCommand(_ =>
            {
                DialogWindow dialogWindow = new DialogWindow(true);
                DialogBoxViewModel vm = dialogWindow.DataContext as DialogBoxViewModel;
                if (vm != null)
                {
                    vm.SetDialogType(DialogType.Tip, "");
                    vm.Content = ResourceDictionaryManager.GetResource("Program_BatchExport_CancelConfirmTip");
                    vm.ConfirmCallback = () => ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                    dialogWindow.ShowDialog();
                }
            });

            // The export gets the cancellation token and reports each batch step through
            // progressUpdater. The outer progress parameter is ignored, and null is passed for it.
            TaskAsyncHelper.RunWithParam(
                (Action<ProgressStatus, int, string> _) => BatchPlayListExportBLL.Export(
                    playlistDatas,
                    DeviceModel,
                    selectedPath,
                    (completed, batchTotal, pct) => progressUpdater.ReportBatch(completed, batchTotal, pct),
                    cts.Token),
                null,
                result =>
                {
                    // The progress window is closed before any result is shown. A null result
                    // shows nothing.
                    CloseImportExportProgressWindow(progressUpdater, progressWindow);
                    if (result == null)
                    {
                        return;
                    }

                    // Also checks the token, so a cancel that was requested but not reported in
                    // Outcome is still shown as interrupted rather than as success.
                    if (result.Outcome == BatchImportExportOutcome.Cancelled || cts.IsCancellationRequested)
                    {
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel"),
                            ResultType.Interrupted);
                        return;
                    }

                    if (result.Outcome == BatchImportExportOutcome.Error)
                    {
                        var failedItem = result.FailedItem;
                        // When no failed item is given, the message falls back to an empty name
                        // and ExportErrorCode.Unknown.
                        var failureMessage = ExportFailureMessageHelper.Build(
                            failedItem?.Name ?? string.Empty,
                            false,
                            failedItem?.ErrorCode ?? ExportErrorCode.Unknown,
                            failedItem?.ErrorMessage,
                            key => ResourceDictionaryManager.GetResource(key));
                        ResultBox.Instance.ShowResult(failureMessage, ResultType.Failed);
                        return;
                    }

                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"));
                });

            // Opens the modal progress window after the export call above; the completion callback
            // closes it.
            progressWindow.ShowDialog();
        }
    }
}
