/*
 * Executes download tasks from the task center. ExecuteAsync starts a background run, RunAsync
 * parses the task's JSON content and routes it by download type, and each branch reports progress
 * through report and a failure reason through fail. Shared helpers serve the other executors:
 * FindDevice looks a device up by serial number, DownloadPackedAsync has the device pack files and
 * then fetches the zip, and DownloadAsync turns the gateway's callback download into a Task. The
 * final status is sent only from ExecuteAsync, after the run returns or throws.
 */
using System.IO.Compression;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device;
using Brireria.Core.Device.DownLoadLog;
using Brireria.Core.Device.Log.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.TaskCenter;
using Newtonsoft.Json;
using static Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Brireria.UI.Toolsmenu.Download
{
    /// <summary>
    /// 下载中心（DownloadTaskManager）的 Download 任务执行器。所有下载共用 TaskType.Download，
    /// 按任务内容 DownloadModel.DownloadType 分派：系统/运行/上位机日志交给 DownLoadLog，4G 日志交给
    /// FourGLogDownloadExecutor，节目协议与自检报告交给 ProgramProtocolDownloadExecutor 与 SelfCheckReportDownloadExecutor，
    /// 播放日志按日期下载后打包。
    /// 每次执行以一次 Completed 或 Failed 结束。
    /// </summary>
    public class LogDownloadTaskExecutor : ITaskExecutor
    {
        /// <summary>
        /// One instance of each sub-executor lives as long as this executor and is reused across
        /// tasks; none of them holds per-task fields.
        /// </summary>
        private readonly FourGLogDownloadExecutor _fourGLogExecutor = new FourGLogDownloadExecutor();
        private readonly ProgramProtocolDownloadExecutor _programProtocolExecutor = new ProgramProtocolDownloadExecutor();
        private readonly SelfCheckReportDownloadExecutor _selfCheckReportExecutor = new SelfCheckReportDownloadExecutor();

        public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus Status, int Progress, string FailedMessage)> onUpdateStatusProgress)
        {
            // The work runs on the thread pool and the Task is discarded, so ExecuteAsync returns
            // at once and every outcome, exceptions included, arrives through the callback.
            _ = Task.Run(async () =>
            {
                // reason starts empty and each fail call overwrites it, so the last message wins;
                // a branch that fails without calling fail ends with an empty reason.
                string reason = string.Empty;
                bool success;
                try
                {
                    success = await RunAsync(task, onUpdateStatusProgress, message => reason = message);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.LogDownload, $"下载任务异常 taskId={task.TaskId}", ex);
                    success = false;
                }

                // On success progress is forced to 100; on failure it keeps task.Progress instead
                // of being reset.
                onUpdateStatusProgress((success ? CustomTaskStatus.Completed : CustomTaskStatus.Failed, success ? 100 : task.Progress, success ? string.Empty : reason));
            });
        }

        private async Task<bool> RunAsync(TaskMetadata task, Action<(CustomTaskStatus, int, string)> report, Action<string> fail)
        {
            // Null TaskContent is treated as an empty string; JsonConvert returns null for empty
            // input, which the next check catches.
            var model = JsonConvert.DeserializeObject<DownloadModel>(task.TaskContent ?? string.Empty);
            if (model == null)
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"下载任务内容为空 taskId={task.TaskId}");
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.LogDownload, $"下载任务开始 taskId={task.TaskId} type={model.DownloadType} deviceSn={task.DeviceSn}");
            // Log types and 4G are routed before any device lookup here; the 4G executor receives
            // a possibly null device and checks it itself.
            switch (model.DownloadType)
            {
                case DownloadType.SystemLog:
                case DownloadType.RunningLog:
                case DownloadType.ViplexLog:
                    // DownLoadingLogNew hands back its result directly, without await; its
                    // progress value is truncated to int for report.
                    return new DownLoadLog().DownLoadingLogNew(task.TaskId, task.DeviceSn, task.Cts,
                        (status, progress) => report((status, (int)progress, string.Empty)),
                        result =>
                        {
                            if (!result.IsSuccess)
                            {
                                fail(result.Message);
                            }
                        });
                case DownloadType.FourGLog:
                    return await _fourGLogExecutor.RunAsync(task, model, FindDevice(task.DeviceSn), report, fail);
            }

            // The remaining types all need a device, so a missing one ends the task here with no
            // fail message.
            var device = FindDevice(task.DeviceSn);
            if (device == null)
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"下载任务的屏幕不存在 deviceSn={task.DeviceSn}");
                return false;
            }

            switch (model.DownloadType)
            {
                case DownloadType.ProgramProtocol:
                    return await _programProtocolExecutor.RunAsync(task, model, device, report, fail);
                case DownloadType.SelfCheckReport:
                    return await _selfCheckReportExecutor.RunAsync(task, model, device, report, fail);
                case DownloadType.PlayLog:
                    return await DownloadPlayLogAsync(device, model, task, report);
                default:
                    NLogHelper.LogWarn(LogModuleType.LogDownload, $"不支持的下载类型：{model.DownloadType}");
                    return false;
            }
        }

        internal static DeviceModel FindDevice(string sn)
        {
            // The lookup's own return value is ignored; the out value is passed on as is, and
            // callers treat null as not found.
            DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var device);
            return device;
        }

        /// <summary>
        /// 让设备打包（回应压缩包在设备上的路径），再下载到 folder，文件名同设备上的
        /// </summary>
        internal static async Task<bool> DownloadPackedAsync(DeviceModel device, string path, Dictionary<string, string> parameters, string folder,
            TaskMetadata task, Action<(CustomTaskStatus, int, string)> report, Action<string> fail)
        {
            // Step one: the device packs the files and answers with ZipUrl; a failed request or a
            // blank path calls fail with the response message.
            var zip = await GatewayProtocol.Instance.GetTask<LogZipPath>(device, path, parameters);
            if (!zip.IsSuccess || string.IsNullOrWhiteSpace(zip.Data?.ZipUrl))
            {
                fail(zip.Message);
                return false;
            }

            // Step two: the zip is saved under folder with the device-side file name, reported as
            // Transfer and stopped by the task's token.
            var result = await DownloadAsync(device, zip.Data.ZipUrl, Path.Combine(folder, Path.GetFileName(zip.Data.ZipUrl)), CustomTaskStatus.Transfer, report, task.Cts.Token);
            if (!result.IsSuccess)
            {
                fail(result.Message);
            }

            // A cancel that comes after a finished transfer still yields false.
            return result.IsSuccess && !task.Cts.IsCancellationRequested;
        }

        /// <summary>
        /// 逐日下载设备 PlayLogBaseUrl 下的播放日志（{日期}.log），打包为 FileFolder/FileName；下载不到的日期跳过
        /// </summary>
        private static async Task<bool> DownloadPlayLogAsync(DeviceModel device, DownloadModel model, TaskMetadata task, Action<(CustomTaskStatus, int, string)> report)
        {
            // Null dates become an empty list, so the loop is skipped, downloaded stays 0 and the
            // task fails.
            var dates = model.PlayLogDates ?? new List<string>();
            // Each run gathers files in its own random temp folder, which the finally block
            // deletes whether zipping succeeds, fails or throws.
            var tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempFolder);
            try
            {
                var downloaded = 0;
                // The cancel check in the loop condition stops before the next date; a download
                // already in progress is cut by the token instead.
                for (var i = 0; i < dates.Count && !task.Cts.IsCancellationRequested; i++)
                {
                    var name = dates[i] + ".log";
                    // Passing null for report keeps per-file byte progress out; progress is
                    // reported per date below instead.
                    var result = await DownloadAsync(device, $"{model.PlayLogBaseUrl}/{name}", Path.Combine(tempFolder, name), CustomTaskStatus.Transfer, null, task.Cts.Token);
                    // A failed date is skipped silently and is not passed to fail.
                    if (result.IsSuccess)
                    {
                        downloaded++;
                    }

                    // Progress counts dates tried, not dates that succeeded: the second of four
                    // dates reports 50.
                    report((CustomTaskStatus.Transfer, (i + 1) * 100 / dates.Count, string.Empty));
                }

                // Nothing is zipped when no date arrived or the task was cancelled, and no fail
                // message is given, so the reason stays empty.
                if (downloaded == 0 || task.Cts.IsCancellationRequested)
                {
                    return false;
                }

                var zipPath = Path.Combine(model.FileFolder, model.FileName);
                // Any existing zip of the same name is removed first, since
                // ZipFile.CreateFromDirectory throws when the target file already exists.
                FileHelper.TryDeleteFile(zipPath);
                ZipFile.CreateFromDirectory(tempFolder, zipPath);
                return true;
            }
            finally
            {
                Directory.Delete(tempFolder, true);
            }
        }

        internal static Task<ResultData<string>> DownloadAsync(DeviceModel device, string remotePath, string localPath, CustomTaskStatus status,
            Action<(CustomTaskStatus, int, string)> report, CancellationToken token)
        {
            // The gateway's callback result completes the returned Task; TrySetResult makes a
            // second callback harmless.
            var completion = new TaskCompletionSource<ResultData<string>>();
            GatewayProtocol.Instance.DownloadAsync(result => completion.TrySetResult(result), device, localPath, remotePath,
                (transferred, total) =>
                {
                    // Progress is sent only when the total is known; 512 of 2048 bytes gives 25.
                    if (total > 0)
                    {
                        report?.Invoke((status, (int)(transferred * 100 / total), string.Empty));
                    }
                }, token);
            return completion.Task;
        }
    }
}
