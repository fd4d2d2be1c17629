/*
 * Runs one 4G log download task in three stages: wait while the device is still recording, send
 * operation 1 through the log repository to end recording and get the zip path, then download that
 * zip into the task's folder. Progress goes out through report and failure text through fail. The
 * bool result says whether the file arrived without a counted cancellation.
 * WaitForRecordingEndAsync turns elapsed recording time into a percentage until the end time or a
 * cancel.
 */
using System.Globalization;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.TaskCenter;
using Newtonsoft.Json.Linq;
using static Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Brireria.UI.Toolsmenu.Download
{
    /// <summary>
    /// 4G 日志任务：设备已开始记录时等到记录时长结束（或任务令牌被取消，即用户结束记录），
    /// 再下发命令 1 结束记录（回应带日志包路径 zipUrl），然后下载到任务的保存目录。
    /// 开始记录时空间不足（RecordingAlreadyStarted 为 false 且有时长）的任务直接失败。
    /// </summary>
    public class FourGLogDownloadExecutor
    {
        /// <summary>设备回应的空间不足错误码（0x14）</summary>
        private const int SpaceInsufficientCode = 0x14;

        public async Task<bool> RunAsync(TaskMetadata task, DownloadModel model, DeviceModel device,
            Action<(CustomTaskStatus, int, string)> report, Action<string> fail)
        {
            // This check runs before the device check, so such a task fails with the space message
            // even when the device is gone.
            if (!model.RecordingAlreadyStarted && model.Duration != null)
            {
                fail(ResourceDictionaryManager.GetResource("FourGLog_Error_SpaceInsufficient"));
                return false;
            }

            // Nothing is passed to fail here, so the task ends Failed with an empty reason.
            if (device == null)
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"4G日志：屏幕不存在 deviceSn={task.DeviceSn}");
                return false;
            }

            if (model.RecordingAlreadyStarted)
            {
                // A cancel during the wait does not abort the task: the wait just ends and the
                // end-record command below is still sent.
                await WaitForRecordingEndAsync(model, task, report);
            }

            report((CustomTaskStatus.CommandSent, 0, string.Empty));
            var logRepository = new DeviceControlRepositories(device).LogRepository;
            // The callback-based operation is bridged to await through a TaskCompletionSource;
            // TrySetResult ignores any second callback.
            var endResult = new TaskCompletionSource<ResultData<object>>();
            logRepository.FourGLogOperation(1, null, result => endResult.TrySetResult(result));
            var end = await endResult.Task;
            // zipUrl is read only when Data is a JSON token; any other Data shape gives null and
            // the task fails below.
            var zipUrl = (end.Data as JToken)?["zipUrl"]?.ToString();
            if (!end.IsSuccess || string.IsNullOrWhiteSpace(zipUrl))
            {
                NLogHelper.LogWarn(LogModuleType.LogDownload, $"4G日志：结束记录失败 deviceSn={task.DeviceSn} code={end.Code} message={end.Message}");
                // Code 0x14 maps to the localized space message; any other failure passes the
                // device's own message through.
                fail(end.Code == SpaceInsufficientCode ? ResourceDictionaryManager.GetResource("FourGLog_Error_SpaceInsufficient") : end.Message);
                return false;
            }

            // The recording is over, so only a cancellation of a download-only task stops the transfer.
            var token = model.RecordingAlreadyStarted ? CancellationToken.None : task.Cts.Token;
            // The local file keeps the device-side file name, e.g. a zipUrl ending in /logs/4g.zip
            // saves as FileFolder/4g.zip.
            var local = Path.Combine(model.FileFolder, Path.GetFileName(zipUrl));
            var download = await LogDownloadTaskExecutor.DownloadAsync(device, zipUrl, local, CustomTaskStatus.Downloading, report, token);
            if (!download.IsSuccess)
            {
                fail(download.Message);
            }

            // For a task that was recording the token is None, so this test is always false; for a
            // download-only task a late cancel turns a finished download into false.
            return download.IsSuccess && !token.IsCancellationRequested;
        }

        /// <summary>
        /// 记录中：按已过时间报告进度，直到 RecordingStartedAt 加 Duration 分钟，或任务令牌被取消
        /// </summary>
        private static async Task WaitForRecordingEndAsync(DownloadModel model, TaskMetadata task, Action<(CustomTaskStatus, int, string)> report)
        {
            // A missing or unparsable RecordingStartedAt counts from now, so the wait lasts a full
            // Duration from this moment.
            var startedAt = DateTime.TryParse(model.RecordingStartedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start) ? start : DateTime.Now;
            var total = TimeSpan.FromMinutes(model.Duration ?? 0);
            var end = startedAt + total;
            while (!task.Cts.IsCancellationRequested && DateTime.Now < end)
            {
                // Progress is elapsed over total as a percent: 3 of 10 minutes gives 30.
                report((CustomTaskStatus.Running, (int)((DateTime.Now - startedAt).TotalSeconds * 100 / total.TotalSeconds), string.Empty));
                try
                {
                    // Sleeps at most one second, less when the end is nearer, so progress updates
                    // about once a second and the loop ends close to the end time.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Clamp((end - DateTime.Now).TotalSeconds, 0, 1)), task.Cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // A cancel interrupts the delay; the exception is logged and swallowed, and
                    // the while test then ends the loop.
                    NLogHelper.LogInfo(LogModuleType.LogDownload, $"4G日志：用户结束记录 taskId={task.TaskId}");
                }
            }
        }
    }
}
