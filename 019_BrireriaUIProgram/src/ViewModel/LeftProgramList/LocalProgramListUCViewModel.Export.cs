/*
 * Chooses which program the left list should open, and exports one playlist behind a modal
 * progress window. For export, the playlist is loaded by uuid and must pass an optional HTML
 * persist gate. It then goes through an AI-beautify rasterization pass that falls back to the
 * original data on error, and gets a screenshot when it is the selected program. The export task
 * starts before the dialog blocks and is awaited once the dialog closes. The cancel command, the
 * export call and its completion callback share one cancellation source and one error code. A
 * refresh-message handler reloads the list and updates imported programs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Base.MessageCenter;
using BLL.Program;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.Terminal;
using Brireria.Core.Device.DAL.DBModel;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Component.Controls;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.Base.Uitls;

namespace Brireria.UI.Program.ViewModel.LeftProgramList
{
    /// <summary>
    /// Pairs the load intent with a target uuid; Resolve returns a null uuid only together with
    /// CreateDefault.
    /// </summary>
    internal readonly record struct ProgramListTargetResolution(
        ProgramListLoadIntent Intent,
        string? TargetUuid) : IEquatable<ProgramListTargetResolution>
    {
        public ProgramListLoadIntent Intent { get; init; } = Intent;
        public string? TargetUuid { get; init; } = TargetUuid;
    }

    internal static class ProgramListTargetUuidResolver
    {
        /// <summary>
        /// With playlists [A, B], a mapping to B gives LoadExisting "B" and a mapping to C gives
        /// CreateDefault. Without a mapping, the result is LoadExisting "A". An empty list gives
        /// CreateDefault whatever the mapping says.
        /// </summary>
        internal static ProgramListTargetResolution Resolve(
            IReadOnlyList<ProgramModel> playlists,
            DeviceRelatedProgramsEntity? related)
        {
            if (playlists.Count == 0)
            {
                return new ProgramListTargetResolution(
                    ProgramListLoadIntent.CreateDefault,
                    null);
            }

            // 平台通过设备映射指定了 program_id：优先命中该节目；找不到也不能 fallback 到第一条
            if (related is not null && !string.IsNullOrWhiteSpace(related.ProgramId))
            {
                var hit = playlists.FirstOrDefault(x => x.Uuid == related.ProgramId);
                return hit is null
                    ? new ProgramListTargetResolution(ProgramListLoadIntent.CreateDefault, null)
                    : new ProgramListTargetResolution(
                        ProgramListLoadIntent.LoadExisting,
                        related.ProgramId);
            }

            // Reached only when there is no mapping or its program id is blank.
            return new ProgramListTargetResolution(
                ProgramListLoadIntent.LoadExisting,
                playlists[0].Uuid);
        }

        /// <summary>
        /// True only when the mapping names a program that is in the list, the same case in which
        /// Resolve returns that mapped uuid. An empty list gives false.
        /// </summary>
        internal static bool CanPrefetchEditLoad(
            IReadOnlyList<ProgramModel> playlists,
            DeviceRelatedProgramsEntity? related)
        {
            if (related is null || string.IsNullOrWhiteSpace(related.ProgramId))
                return false;

            return playlists.Any(x => x.Uuid == related.ProgramId);
        }
    }

    public abstract partial class LocalProgramListUCViewModel : ViewModelBase
    {
        private async Task ExcuteExportPlayList(string selectedPath, string uuid)
        {
            // When no data is found, a failure result is shown and nothing is logged or exported.
            var playlistData = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(uuid);
            if (playlistData == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_Failed"), ResultType.Negative);
                return;
            }

            // 导出门禁：等 HTML Persist 排空，未落盘则中止导出
            if (EnsureHtmlEditorPersistedBeforeExport is { } persister)
            {
                // ConfigureAwait(true) resumes on the captured context, so the progress window
                // below is created there.
                bool persisted = await persister().ConfigureAwait(true);
                if (!persisted)
                {
                    NLogHelper.LogWarn(Base.Log.LogModuleType.Program,
                        $"导出节目被 HTML Persist 门禁阻止 uuid={uuid}（dirty 未落盘，导出中止）");
                    return;
                }
            }

            // AI 美化光栅化，失败时按原稿导出
            try
            {
                // Rasterization works on a JSON round trip of the data. A null result or any
                // exception keeps the unrasterized playlist.
                var rasterizer = new Bll.Impl.AiBeautify.AiBeautifyRasterizer();
                var rasterizedJson = rasterizer.RasterizePlayListJson(JsonConvert.SerializeObject(playlistData), CancellationToken.None);
                var rasterizedData = JsonConvert.DeserializeObject<PlayListData>(rasterizedJson);
                if (rasterizedData != null)
                    playlistData = rasterizedData;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(Base.Log.LogModuleType.Program, $"导出 Rasterize 失败按原稿导出 uuid={uuid} err={ex.Message}");
            }
            // 仅当导出的节目正是左侧选中节目时截屏
            if (SelectedProgram?.Uuid == uuid && OnScreenShot != null)
            {
                // Awaited before the progress window opens, so the capture precedes the export.
                await OnScreenShot.Invoke();
            }
            var progressWindow = new ProgressWindow();
            progressWindow.WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport");
            progressWindow.StaticText = ResourceDictionaryManager.GetResource("Program_Export_Running");
            progressWindow.IsCancelButtonVisible = true;
            // Shared by the cancel command, the export call and CloseWindowAction.
            var cts = new CancellationTokenSource();

            var progressUpdater = new ImportExportProgressUiUpdater(progressWindow, singleSnMode: false, autoCloseOnFinish: true);
            var operation = new SingleExportOperation();
            // Stays DataFailed unless the export invokes CloseWindowAction, which sets OK. The
            // finally in RunExportAsync reports whichever value is current.
            var exportErrorCode = ExportErrorCode.DataFailed;

            var itemName = playlistData.Name;
            var exportDevice = DeviceModel;
            var exportDeviceSn = exportDevice?.Sn ?? string.Empty;
            var exportDeviceModelId = exportDevice?.ModelId.ToString() ?? string.Empty;
            var exportTerminalType = GetTerminalType();

            // The cancel button signals the token, closes the dialog and deletes the directory at
            // operation.TempZip.
            progressWindow.CancelCommand = new RelayCommand(obj =>
            {
                cts.Cancel();
                progressWindow.Close();
                FileHelper.DeleteDirectory(operation.TempZip);
            });

            // 进度内容：仅委托 Updater，不直接碰 progressWindow UI。
            Action<ProgressStatus, int, string> updateProgress = (status, progress, message) =>
                progressUpdater.UpdateProgress(status, progress, message);

            // Started before ShowDialog because ShowDialog blocks until the window closes.
            // Awaiting in finally makes the method return only after the export and its reporting
            // finish.
            var exportTask = RunExportAsync();
            try
            {
                progressWindow.ShowDialog();
            }
            finally
            {
                await exportTask;
            }

            async Task RunExportAsync()
            {
                // 导出日志头（节目名 + 导出到哪个机器-型号-SN）
                var notify3Info = $"设备-{exportDeviceModelId}-{exportDeviceSn}";
                // The notify call is discarded, so logging and export go ahead without waiting for
                // it.
                NLogHelper.LogInfo($"导出节目: {itemName} ----> {notify3Info}", moduleType: Base.Log.LogModuleType.Program);
                var terminalHandle = new LocalTerminals();
                _ = terminalHandle.SendAnalystNotify3($"导出节目ProgramName={itemName} {notify3Info} SN: {exportDeviceSn}");

                try
                {
                    // CloseWindowAction is passed as the completion callback, and it is the only
                    // path that marks the export as OK. A missing device gives an empty SN and a
                    // model id of 0.
                    await operation.Instance(
                        playlistData,
                        selectedPath,
                        updateProgress,
                        CloseWindowAction,
                        exportDevice,
                        exportDevice?.ModelId ?? 0,
                        Bll.ProgramScheduleCommon.File.ProgramPackingStrategy.ToBeCompleted,
                        true,
                        cts.Token,
                        terminalType: exportTerminalType);
                }
                catch (Exception ex)
                {
                    // A thrown export is only logged, and the error code keeps its last value.
                    NLogHelper.LogError($"导出节目异常: {ex.Message}", moduleType: Base.Log.LogModuleType.Program);
                }
                finally
                {
                    // Runs on success, failure and cancel alike, reporting the same code to both
                    // Notify2 and the exception-state display.
                    operation.Notify2(exportDeviceSn, exportErrorCode);
                    _ = Bll.ProgramScheduleCommon.ExceptionStateControl.Instance.Show(
                        null, exportDeviceSn, null, Bll.ProgramScheduleCommon.ProgressHelper.Export, exportErrorCode);
                }
            }

            async Task CloseWindowAction()
            {
                try
                {
                    // Shows the wait state at 99, clears the finished flag, cancels the token and
                    // records OK before resetting progress. The token source is then disposed in
                    // finally.
                    progressUpdater.ShowWait(99);
                    operation.IsOprationFinish = false;
                    cts.Cancel();
                    exportErrorCode = ExportErrorCode.OK;
                    progressUpdater.ResetProgress();
                }
                finally
                {
                    cts.Dispose();
                }
            }
        }

        /// <summary>节目列表刷新消息处理</summary>
        private async void OnPlayListRefreshMessage(MessageEventArgs message)
        {
            // A true OldData reloads the whole list from the database before any per-uuid update.
            if (message.OldData is bool oldDataIsBool && oldDataIsBool)
            {
                NLogHelper.LogInfo(
                    $"节目测试：SubscribePlayListRefresh isRefresh={oldDataIsBool} IsJT={IsJT} DeviceSn={DeviceModel?.Sn} SelectedUuid={SelectedProgram?.Uuid} selectedCount={PlayLists?.Count(x => x.IsSelected) ?? 0}");
                await LoadPlayListFromDB();
            }
            if (message.Data is string uuid)
            {
                // When the refreshed uuid is the selected program, it is updated in place without
                // the semaphore and the selection logic is rerun.
                if (SelectedProgram is not null && uuid == SelectedProgram.Uuid)
                {
                    NLogHelper.LogDebug($"节目测试：导入成功 SubscribePlayListRefresh {uuid} 选中的节目一致 {SelectedProgram.Uuid} {SelectedProgram.Name}");
                    UpdateImportDeviceProgram(uuid); // 不能打开节目，否则一个节目编辑会话，会导入2次节目内容，丢弃数据（缓存）内容
                    SelectionChanged(); // 修复手动导入左侧节目TS播放器出画面
                }
                else
                {
                    // Updates for programs other than the selected one are serialized through
                    // _importSemaphore. The release sits in finally so a throwing update cannot
                    // hold the semaphore.
                    await _importSemaphore.WaitAsync();
                    try
                    {
                        UpdateImportDeviceProgram(uuid);
                    }
                    finally
                    {
                        _importSemaphore.Release();
                        NLogHelper.LogDebug($"节目测试：导入成功 end {uuid}");
                    }
                }
            }
            // Published on every message, including ones with neither a reload flag nor a uuid.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("RefreshMediaList", null, null, null, null), DispatcherPriority.DataBind);
        }
    }
}
