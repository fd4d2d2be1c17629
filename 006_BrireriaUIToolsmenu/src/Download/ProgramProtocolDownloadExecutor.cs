/*
 * Has the device pack program protocol files and downloads the zip, handing both steps and this
 * executor's path to LogDownloadTaskExecutor.DownloadPackedAsync.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Core.TaskCenter;
using static Brireria.Core.Device.DownLoadLog.DownLoadLog;

namespace Brireria.UI.Toolsmenu.Download
{
    /// <summary>
    /// 节目协议任务：让设备打包正在播放的节目（任务的 Identifier；仅局部更新场景没有，设备打包局部更新内容）的协议文件，
    /// 再下载到任务的保存目录
    /// </summary>
    public class ProgramProtocolDownloadExecutor
    {
        /// <summary>打包节目协议（?identifier=），回应压缩包在设备上的路径 zipUrl</summary>
        public const string ZipPath = "/terminal/core/v1/program/protocol/zip";

        public Task<bool> RunAsync(TaskMetadata task, DownloadModel model, DeviceModel device,
            Action<(CustomTaskStatus, int, string)> report, Action<string> fail)
        {
            // A null or empty Identifier sends no query parameters at all, rather than an empty
            // identifier.
            var parameters = string.IsNullOrEmpty(model.Identifier) ? null : new Dictionary<string, string> { ["identifier"] = model.Identifier };
            return LogDownloadTaskExecutor.DownloadPackedAsync(device, ZipPath, parameters, model.FileFolder, task, report, fail);
        }
    }
}
