/*
 * Handles the left program list: exporting a playlist to a picked folder, exporting one to a USB
 * drive with play settings, deleting one or many playlists, selecting an item, and creating a new
 * playlist. The list's state is shared by these paths: PlayLists is the displayed collection,
 * _allProgramModel the full set, and SelectedProgram the current choice. A deletion must remove
 * the entry from both collections before the display is refreshed. The USB export runs in a fixed
 * order: look up the data, pass the HTML persist gate, rasterize as a best effort, take a
 * screenshot, show the progress window, run the export in the background, and on success write
 * command.json.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.TrackingPoint;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.ProgramImport;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.UI.Program.AiBeautify;
using System.Windows.Documents;
using BLL.Program;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// 节目列表的公共基类
    /// </summary>
    public abstract partial class LocalProgramListUCViewModel : ViewModelBase
    {
        #region 公共方法

        /// <summary>
        /// 导出一个播放列表
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="name"></param>
        public async Task ExportPlayList(string uuid, string name)
        {
            // A single-folder picker opens in the last saved export folder, or on the desktop when
            // none is saved or that folder no longer exists.
            CommonOpenFileDialog dlg = new CommonOpenFileDialog
            {
                AllowNonFileSystemItems = true,
                IsFolderPicker = true,
                Multiselect = false,
                Title = ResourceDictionaryManager.GetResource("Program_EditExport"),
                InitialDirectory = GetLastExportPath(),
            };

            // Dismissing the picker ends the export with nothing saved or logged.
            if (dlg.ShowDialog() != CommonFileDialogResult.Ok)
            {
                return;
            }

            string selectedPath = dlg.FileName;
            // A folder that vanished before confirmation is logged and abandoned before it can be
            // stored, so a missing folder is never stored from here.
            if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
            {
                NLogHelper.LogError("selectedPath unvalid");
                return;
            }

            // 选中有效路径后再保存：取消选择不得污染上次导出路径
            SaveLastExportPath(selectedPath);

            // The path is stored before the export runs, so the next picker opens in this folder
            // even if the export itself fails.
            await ExcuteExportPlayList(selectedPath, uuid);
        }

        /// <summary>
        /// 从配置读取最近一次成功导出的父目录；路径失效则回退桌面。
        /// </summary>
        private string GetLastExportPath()
        {
            // Both the single export and the USB play window read the folder from the same
            // preference file under ConfigKey_LastProgramExportPath.
            var path = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue(ConfigKey_LastProgramExportPath);
            // An empty or stale value, such as a folder on a removed drive, falls back to the
            // desktop, so the dialog never opens on a missing folder.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            return path;
        }

        /// <summary>
        /// 持久化本次导出父目录，供下次导出弹窗预填。
        /// </summary>
        private void SaveLastExportPath(string path)
        {
            // ExportPlayList calls this only after its folder passed the existence check.
            SharePreference.GetInstance("EvtavoSharePreference.json").SetValue(ConfigKey_LastProgramExportPath, path);
        }
        /// <summary>
        /// UDisk Play
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="name"></param>
        private void UDiskPlay(string uuid, string name)
        {
            // The window carries its own confirm command, and the program uuid rides in Tag so
            // UDiskPlayConfirmCommand can read it back; the password field is prefilled from the
            // bound device.
            var dialog = new UDiskPlayWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_UDiskPlay"),
                ConfirmCommand = UDiskPlayConfirmCommand,
                // 从上次导出目录开始（同单个导出）；右键点击的节目随窗口交给确定命令
                SelectedPath = GetLastExportPath(),
                Tag = uuid,
                PlayPassword = GetPlayPassword()
            };
            // The dialog is modal; the export itself is started by the confirm command while the
            // window is open, not after this call returns.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Gets the play password.
        /// </summary>
        /// <returns>The play password.</returns>
        private string GetPlayPassword()
        {
            // Returns an empty string when no device is bound or it has no password, so the field
            // starts empty and the confirm command will ask for input.
            if (DeviceModel == null || string.IsNullOrEmpty(DeviceModel.Password))
                return string.Empty;
            return DeviceModel.Password;
        }

        /// <summary>
        /// UDisk Play confirm command.
        /// </summary>
        public ICommand UDiskPlayConfirmCommand
        {
            get
            {
                // A new command instance is built on every property read, unlike the cached
                // ItemClickCommand. Its parameter is expected to be the USB play window itself;
                // any other object is ignored.
                return new DelegateCommand<object>(async (res) =>
                 {
                     if (res is UDiskPlayWindow vm)
                     {
                         var playMode = vm.PlayMode;
                         var copyMode = vm.CopyMode;
                         var password = vm.PlayPassword;
                         var selectedPath = vm.SelectedPath;
                         // An empty password shows an error and keeps the window open. For
                         // example, a device with no stored password reaches this branch on each
                         // confirm until the user types one.
                         if (string.IsNullOrEmpty(password))
                         {
                             ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("UDiskPlay_PleaseInputDevicePwd"), ResultType.Error);
                             return;
                         }
                         // The window closes before the awaited export starts, so the export's
                         // progress window appears on its own.
                         vm.Close();
                         // This exports the right-clicked program (the window's Tag), using the path,
                         // modes and password taken from the window.
                         await UDiskExportPlayList(vm.Tag as string, selectedPath, playMode, copyMode, password);
                     }
                 }, (arg) => true);
            }
        }

        /// <summary>
        /// UDisk导出
        /// </summary>
        private async Task UDiskExportPlayList(string uuid, string selectedPath, bool playmode, bool copymode, string password)
        {
            // An unknown uuid ends the export silently, with no message or log.
            PlayListData playlistData = PlayListService.Instance.GetPlayListDataByUuid(uuid);
            if (playlistData == null)
            {
                return;
            }

            // U 盘导出落的是物料，必须先把可编辑 HTML 页里未落盘的编辑落盘，否则设备播到旧版。
            if (EnsureHtmlEditorPersistedBeforeExport != null &&
                !await EnsureHtmlEditorPersistedBeforeExport())
            {
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"U盘导出节目被 HTML Persist 门禁阻止 uuid={uuid}（dirty 未落盘，导出中止）");
                return;
            }

            #region 导出前 rasterize 节目，失败不阻断导出
            try
            {
                // The playlist is round-tripped through JSON: serialized, rasterized as JSON text,
                // then deserialized; only the local playlistData variable is replaced, and only
                // when parsing yields non-null.
                var backend = new AiBeautifyRasterizer();
                var json = JsonConvert.SerializeObject(playlistData);
                // Rasterizing uses CancellationToken.None, so it cannot be cancelled; the progress
                // window with its cancel button is not shown yet at this point.
                var resultJson = backend.RasterizePlayListJson(json, CancellationToken.None);
                var rasterized = JsonConvert.DeserializeObject<PlayListData>(resultJson);
                if (rasterized != null)
                {
                    playlistData = rasterized;
                }
            }
            catch (Exception ex)
            {
                // 兜底：rasterize 失败按原稿导出，错误可观测
                NLogHelper.LogWarn(LogModuleType.Program,
                    $"U盘导出 Rasterize 失败按原稿导出 uuid={uuid} err={ex.Message}");
            }
            #endregion

            #region 1) 导出前补截图
            // The screenshot is refreshed only when the exported program is the current selection.
            // A null delegate or a null returned task is skipped.
            if (SelectedProgram?.Uuid == uuid)
            {
                var shot = OnScreenShot?.Invoke();
                if (shot != null) await shot;
            }
            #endregion

            #region 2) 弹出导出进度窗口
            var progressWindow = new ProgressWindow
            {
                WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
                StaticText = ResourceDictionaryManager.GetResource("Program_Export_Running"),
                IsCancelButtonVisible = true
            };
            // This token source is shared between the cancel confirmation and the background
            // export, and is also handed to the task helper.
            var cts = new CancellationTokenSource();
            progressWindow.CancelCommand = new RelayCommand(_ =>
            {
                // Cancel first asks for confirmation; if the user declines, the export and the
                // progress window carry on.
                var dlg = new DialogWindow(hasTitle: true);
                if (dlg.DataContext is DialogBoxViewModel ctx)
                {
                    ctx.SetDialogType(DialogType.OkCancelType);
                    ctx.Content = string.Format(ResourceDictionaryManager.GetResource("Program_Export_CancelConfirmTip"), playlistData.Name);
                    ctx.ConfirmCallback = () => cts.Cancel();
                    // 取消的任务不再回调，进度窗口在此关闭
                    ctx.ConfirmCallback += progressWindow.Close;
                    dlg.ShowDialog();
                }
            });

            // The export reports a stage, the progress within that stage, and an optional error
            // text, and it may do so from a background thread.
            Action<ProgressStatus, int, string> reportAction = (taskStatus, progress, errorMsg) =>
            {
                // 进度条更新需回到 UI 线程
                progressWindow.Dispatcher.Invoke(() =>
                {
                    // A failure shows the reported error text, or a generic failure message when
                    // the text is empty, and leaves the progress bar unchanged.
                    if (taskStatus == ProgressStatus.taskFail)
                    {
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            ResultBox.Instance.ShowResult(errorMsg, ResultType.Error);
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_Failed"), ResultType.Error);
                        }
                        return;
                    }
                    // The stage and its progress are combined into one overall percentage by
                    // ImportExportShared, then cast to int for the bar.
                    var uiPercent = ImportExportShared.CalculateOverallProgress(taskStatus, progress);
                    progressWindow.ProgressValue = (int)uiPercent;
                });
            };

            // The body receives reportAction as its param and returns the export status; that
            // status becomes result in the completion callback.
            TaskAsyncHelper.RunWithParam<bool, Action<ProgressStatus, int, string>>(param =>
            {
                var status = PlayListExportBLL.ExportPlayList(playlistData, DeviceModel, selectedPath, true, param, cts.Token, false, null);
                if (status)
                {
                    //写入播放控制参数
                    var jsonFilePath = Path.Combine(ImportExportShared.GetExportPath(selectedPath), "command.json");
                    PlayListExportBLL.SetUDiskPlayCommandFile(jsonFilePath, playmode, copymode, password);
                }
                return status;
            }, reportAction, result =>
            {
                #region 3) 导出结束：关闭进度窗口并给结果提示
                // Closing the progress window here also ends the modal ShowDialog below.
                progressWindow.Close();

                // For the tracking label, play mode wins when both flags are set, and neither flag
                // gives an empty string; for example, playmode=false with copymode=true yields the
                // second label.
                var playMode = playmode ? "即插即播" : copymode ? "拷贝播放" : "";
                TrackProgramManagement(ProgramManagementOperationType.U盘导出列表, playlistData.Name, result, result ? "" : "U盘播放失败", playMode);
                // Only success shows a message here; tracking records the result either way.
                if (result)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"), ResultType.Success);
                }
                #endregion
            }, false, DispatcherPriority.Normal, cts);

            // The method waits here until the window is closed, either by the completion callback
            // or by a confirmed cancel; only then does the returned Task complete.
            progressWindow.ShowDialog();
            #endregion
        }
        #endregion
        #region 命令
        public ICommand ItemClickCommand
        {
            get
            {
                // The command is cached in _itemClickCommand, so every binding reuses one
                // instance. Non-ProgramModel parameters are ignored.
                return _itemClickCommand ?? (_itemClickCommand = new DelegateCommand<object>((obj) =>
                {
                    if (obj is ProgramModel param)
                    {
                        // The previous selection is captured before it is overwritten, so
                        // OnProgramSelectedChanged receives both the old and the new program.
                        var oldProgram = SelectedProgram;
                        SelectedProgram = param;

                        OnProgramSelectedChanged(oldProgram, param);
                    }
                }, (arg) => true));
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                // Does nothing when the list is empty or nothing is ticked. Otherwise the
                // parameter is ignored, and DeletePlayLists handles every ticked item behind its
                // own confirmation.
                return new DelegateCommand<object>((res) =>
                {
                    if (PlayLists == null || PlayLists.Count == 0)
                    {
                        return;
                    }
                    var selected = PlayLists.Where(r => r.IsSelected).ToList();
                    if (selected.Count == 0)
                    {
                        return;
                    }
                    DeletePlayLists();
                }, (arg) => true);
            }
        }

        /// <summary>
        /// 删除一个播放列表
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="name"></param>
        public void DeletePlayList(string uuid, string name)
        {
            // When CheckProgramIsNull passes, the playlist is deleted at once with no
            // confirmation. If that check passes but the deletion fails, control falls through to
            // the confirmation dialog, which tries the deletion again.
            if (PlayListService.Instance.CheckProgramIsNull(uuid) && PlayListService.Instance.DeletePlayList(uuid))
            {
                //直接删除
                AiBeautifyListLifecycleHooks.AfterDeletePlayList(uuid);
                TrackProgramManagement(ProgramManagementOperationType.删除节目列表, name, true);
                // Steps run in this order: store deletion, lifecycle hook, tracking, then removal
                // from both lists and a display refresh.
                PostDeletionProcessingOfPrograms(uuid);
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
                return;
            }

            // Otherwise a yes/no dialog with a visible tip asks first; if the DataContext is not a
            // DialogBoxViewModel, nothing happens.
            var dialog = new DialogWindow(hasTitle: true);
            var vm = dialog.DataContext as DialogBoxViewModel;
            if (vm != null)
            {
                vm.SetDialogType(DialogType.YesNoType);
                // A missing resource falls back to an empty format string, and the name is wrapped
                // in double quotes.
                vm.Content = string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1") ?? "", $"\"{name}\"");
                vm.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
                vm.TipsVisibility = Visibility.Visible;
                vm.ConfirmCallback = () =>
                {
                    if (PlayListService.Instance.DeletePlayList(uuid))
                    {
                        AiBeautifyListLifecycleHooks.AfterDeletePlayList(uuid);
                        TrackProgramManagement(ProgramManagementOperationType.删除节目列表, name, true);
                        PostDeletionProcessingOfPrograms(uuid);
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
                    }
                    else
                    {
                        // A failed deletion is only tracked; the user sees no message.
                        TrackProgramManagement(ProgramManagementOperationType.删除节目列表, name, false, "删除节目失败");
                    }
                };
                dialog.ShowDialog();
            }
        }
        /// <summary>
        /// 判断当前节目是否在多选状态下
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public bool CheckIsMultiSelected(string uuid)
        {
            // Returns true only when uuid is among the ticked items. For example, with A and B
            // ticked, A gives true, C gives false, and with nothing ticked every uuid gives false.
            if (PlayLists == null || PlayLists.Count == 0)
            {
                return false;
            }
            var list = PlayLists.ToList().FindAll(r => r.IsSelected).ToList();
            if (list == null || list.Count == 0)
            {
                return false;
            }
            if (list.Exists(r => r.Uuid == uuid))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 删除多个播放列表
        /// </summary>
        public void DeletePlayLists()
        {
            if (PlayLists == null || PlayLists.Count == 0)
            {
                return;
            }
            // The ticked items are snapshotted when the dialog opens, and the confirm callback
            // works only on this snapshot, so ticks changed while the dialog is open are not seen.
            var list = PlayLists.ToList().FindAll(r => r.IsSelected).ToList();
            if (list == null || list.Count == 0)
            {
                return;
            }

            var tips = ResourceDictionaryManager.GetResource("Program_DeleteTip3");
            // With exactly one ticked item, the single-name message replaces the generic
            // multi-item text.
            if (list.Count == 1)
            {
                tips = string.Format(ResourceDictionaryManager.GetResource("Program_DeleteTip1"), list[0].Name);
            }
            var uuids = list.Select(r => r.Uuid).ToList();

            var dialog = new DialogWindow(hasTitle: true);
            if (dialog.DataContext is DialogBoxViewModel ctx)
            {
                ctx.SetDialogType(DialogType.YesNoType);
                ctx.Content = tips;
                ctx.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
                ctx.TipsVisibility = Visibility.Visible;
                ctx.ConfirmCallback = () =>
                {
                    foreach (string uuid in uuids)
                    {
                        // The name for tracking comes from the snapshot and falls back to an empty
                        // string.
                        var name = list.FirstOrDefault(p => p.Uuid == uuid)?.Name ?? "";
                        if (PlayListService.Instance.DeletePlayList(uuid))
                        {
                            AiBeautifyListLifecycleHooks.AfterDeletePlayList(uuid);
                            TrackProgramManagement(ProgramManagementOperationType.删除节目列表, name, true);
                            // Each entry is removed directly from the backing _playLists and
                            // _allProgramModel; PlayLists change notification is raised once,
                            // after the loop.
                            var playList = this._playLists?.FirstOrDefault(x => x.Uuid == uuid);
                            if (playList != null)
                            {
                                this._playLists?.Remove(playList);
                            }
                            this._allProgramModel.RemoveAll(x => x.Uuid == uuid);
                        }
                        else
                        {
                            TrackProgramManagement(ProgramManagementOperationType.删除节目列表, name, false, "删除节目失败");
                        }
                    }
                    this.RaisePropertyChanged(nameof(this.PlayLists));
                    // This is computed after all removals: it is true when nothing was selected or
                    // the selected program was among those deleted.
                    bool isSelectedChanged = SelectedProgram == null || !_allProgramModel.Exists(x => x.Uuid == SelectedProgram?.Uuid);
                    // An emptied list clears the selection and the load record, then notifies with
                    // a null new program; otherwise the display refreshes with the
                    // selection-changed flag.
                    if (this.PlayLists?.Count == 0)
                    {
                        var oldProgram = SelectedProgram;
                        SelectedProgram = null;
                        ClearLoadRecord();
                        OnProgramSelectedChanged(oldProgram, null);
                    }
                    else
                    {
                        this.RefreshInterfaceDisplay(isSelectedChanged);
                    }
                    // The message follows the loop; individual failures are only tracked.
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
                };
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// 删除后对节目的处理
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="refresh"></param>
        private void PostDeletionProcessingOfPrograms(string uuid, bool refresh = true)
        {
            // Removes the playlist from the visible PlayLists and from _allProgramModel; refresh
            // defaults to true.
            var playList = this.PlayLists?.FirstOrDefault(x => x.Uuid == uuid);
            if (playList != null)
            {
                this.PlayLists?.Remove(playList);
            }
            this._allProgramModel.RemoveAll(x => x.Uuid == uuid);
            if (refresh)
            {
                // The flag is true when nothing is selected or the deleted playlist was the
                // selected one.
                this.RefreshInterfaceDisplay(SelectedProgram == null || SelectedProgram.Uuid == uuid);
            }

        }

        /// <summary>
        /// 添加节目命令
        /// </summary>
        public ICommand AddPlayListCommand
        {
            get
            {
                // The command is cached in _addPlayListCommand and forwards its parameter to
                // AddPlayList.
                return _addPlayListCommand ?? (_addPlayListCommand = new DelegateCommand<object>(AddPlayList, (arg) => true));
            }
        }
        #endregion

        /// <summary>
        /// 添加播放列表的命令Command
        /// </summary>
        /// <param name="obj"></param>
        public void AddPlayList(object obj)
        {
            Brireria.Base.Log.NLogHelper.LogDebug("开始添加节目AddPlayList");

            #region 1、更新按钮的状态
            // The add button is disabled at once and re-enabled one second later on a thread-pool
            // task, so repeated clicks within that second are not accepted.
            AddButtonIsEnable = false;
            Task.Run(async () =>
            { // 延迟1秒
                await Task.Delay(1000);
                AddButtonIsEnable = true;
            });
            #endregion

            #region 2、生成节目数据
            // The display refreshes only on success; the failure paths have already shown their
            // own message.
            if (TryAddPlayListFromDeviceLoad(obj, out _))
            {
                this.RefreshInterfaceDisplay(true);
                Brireria.Base.Log.NLogHelper.LogDebug("添加节目成功AddPlayList");
            }
            #endregion
        }


        #region 3、添加节目
        /// <summary>
        /// 主界面新建节目，返回新节目 uuid。
        /// </summary>
        private bool TryAddPlayListFromDeviceLoad(object obj, out string newUuid)
        {
            newUuid = null;
            // The device is resolved through ResolveAuthoritativeDeviceModel, with this method's
            // name passed as a label; a null device stops creation with an error message.
            brireria.Core.Device.Model.Device.DeviceModel deviceModel = ResolveAuthoritativeDeviceModel("TryAddPlayListFromDeviceLoad");
            if (deviceModel == null)
            {
                Brireria.Base.Log.NLogHelper.LogDebug("未选择设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                return false;
            }
            // The new playlist takes the device's width and height, and IsJT is passed through. A
            // failure is tracked with the device resolution before the error is shown.
            if (!PlayListService.Instance.CreateDefaultPlayList(deviceModel.Width, deviceModel.Height, out var playListData, out var fileDirId, IsJT))
            {
                Brireria.Base.Log.NLogHelper.LogDebug("创建节目列表CreateDefaultPlayList失败");
                TrackProgramManagement(ProgramManagementOperationType.新建节目, "", false, "创建节目失败", "", deviceModel.Height, deviceModel.Width, "指定终端");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"), ResultType.Error);
                return false;
            }
            playListData.GroupType = ProgramGroupEnum.programGroup;

            #region 添加节目到节目列表: 构造节目对象
            // The list model mirrors the new playlist's name, times, size and resolution, and is
            // wired to the right-click and rename handlers and to any existing import task for its
            // uuid.
            var programModel = new ProgramModel(playListData.Name, playListData.DesktopUpdatetime, (int)playListData.Width, (int)playListData.Height, playListData.Uuid, playListData.DesktopCreatetime, playListData.OwnFileSize)
            {
                Pages = new ObservableCollection<PageInfo>(),
                Size = playListData.OwnFileSize,
                DesktopUpdatetime = playListData.DesktopUpdatetime,
                RightButtonAction = RightButtonPlayList,
                RenameSaveAction = RenamePlayListModel,
                IsJTProgram = playListData.ProgramType.IsJtProgram(),
                ImportTask = NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.FindTask(playListData.Uuid)
            };
            if (playListData is JtPlayListData jtPlayListData)
            {
                programModel.JTProgramId = jtPlayListData.JTProgramId;
            }
            #endregion

            // IsEdit is false only when obj is the bool false; null, any non-bool and true all
            // give true.
            programModel.IsEdit = !(obj is bool editFlag) || editFlag;

            programModel.IsRelatedPrograms = true;
            programModel.Visibility = Visibility.Visible;

            // The new program and its initial name are recorded in the rename fields.
            _renamePlayListName = programModel.Name;
            _renameProgramModel = programModel;

            #region 1、更新节目属性绑定的逻辑
            Brireria.Base.Log.NLogHelper.LogDebug("添加节目更新关联关系");
            var solutionSizeType = "指定终端";
            // The tracking payload is built through a factory and reports the playlist name, its
            // resolution and the size-type label.
            TrackingPointManager.Instance.TryTrackProgramManagement(ProgramManagementOperationType.新建节目, () => new ProgramManagementProperties
            {
                ProgramName = playListData.Name,
                ResolutionWidth = (int)playListData.Width,
                ResolutionHeight = (int)playListData.Height,
                SolutionSizeType = solutionSizeType
            });
            // The new program uuid is linked to the bound device's serial number.
            RelatedProgram(DeviceModel.Sn, programModel.Uuid, false);
            #endregion

            #region 2、添加节目列表的UI显示
            // The model is inserted at index 0 of both collections, so the newest program comes
            // first. PlayLists may be null here, but _allProgramModel is used without a check.
            PlayLists?.Insert(0, programModel);

            _allProgramModel.Insert(0, programModel);
            #endregion

            #region 3、重置搜索并显示当前节目
            // Search is reset and IsShowCurrentProgram is set only after the model is inserted.
            ClearSearch();
            IsShowCurrentProgram = true;
            #endregion
            // newUuid is set only on this success path; every failure returns with it still null.
            newUuid = programModel.Uuid;
            return true;
        }
        #endregion

    }
}
