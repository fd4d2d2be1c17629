/*
 * Downloads a device self-check report by giving this executor's pack path, with no query
 * parameters, to LogDownloadTaskExecutor.DownloadPackedAsync, which packs it on the device and
 * fetches the zip.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.TaskCenter;
using static Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Brireria.UI.Toolsmenu.Download
{
    /// <summary>
    /// 自检报告任务：让设备打包自检报告，再下载到任务的保存目录
    /// </summary>
    public class SelfCheckReportDownloadExecutor
    {
        /// <summary>打包自检报告，回应压缩包在设备上的路径 zipUrl</summary>
        public const string ZipPath = "/terminal/core/v1/selfcheck/report/zip";

        public Task<bool> RunAsync(TaskMetadata task, DownloadModel model, DeviceModel device,
            Action<(CustomTaskStatus, int, string)> report, Action<string> fail)
        {
            // The file lands in model.FileFolder under the device-side zip name.
            return LogDownloadTaskExecutor.DownloadPackedAsync(device, ZipPath, null, model.FileFolder, task, report, fail);
        }
    }
}
