/*
 * Decides whether and how a device's program can be downloaded, from the play state the device
 * reports through DeviceProgramService. ResolveAsync points the shared DeviceProgramService
 * instance at the device, awaits GetPlayState and turns the answer into an immutable
 * PlaybackContext. A playing program with an identifier gives a download by identifier, and a
 * paused one gives no download. Every other case may fall back to a partial-update-only download:
 * PartialUpdateService, also set to the device, is asked whether partial update files exist. Both
 * partial-update paths also require the ProgramCompressPartialUpdate capability.
 */
using System;
using System.Threading.Tasks;
using Brireria.Bll.JTTraffic;
using Brireria.Bll.Program;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using Brireria.Core.Device.Program.Model;

namespace Brireria.Bll.Program
{
    /// <summary>
    /// 通过【节目】协议 GetPlayState 解析播放场景，校验规则：
    /// 1：正在播放 -> 使用 ProgramInfo.identifier
    /// 2：暂停播放 -> 不可下载
    /// 其它状态或无有效数据：支持监控能力且存在局部更新文件时，按仅局部更新场景处理
    /// 无有效播放状态且无局部更新文件：不允许下载
    /// </summary>
    public static class ProgramProtocolPlaybackResolver
    {
        /// <summary>
        /// CanDownload true comes with either a non-empty Identifier or IsPartialUpdateOnly true,
        /// never both. ProgramDisplayName is set only in the identifier case and is null when the
        /// name is empty.
        /// </summary>
        public sealed class PlaybackContext
        {
            public bool CanDownload { get; init; }

            public string Identifier { get; init; }

            /// <summary>
            /// 仅局部更新场景，不依赖 identifier 下载
            /// </summary>
            public bool IsPartialUpdateOnly { get; init; }

            public string ProgramDisplayName { get; init; }
        }

        public static async Task<PlaybackContext> ResolveAsync(DeviceModel device)
        {
            // This replaces the device on the shared service instance, so other users of
            // DeviceProgramService.Instance see this device afterwards.
            DeviceProgramService.Instance.SetDeviceModel(device);

            var response = await DeviceProgramService.Instance.GetPlayState();
            if (response.IsSuccess && response.Data != null)
            {
                var programInfo = response.Data;
                if (programInfo.statusCode == 1)
                {
                    return BuildPlayingContext(device, programInfo);
                }

                if (programInfo.statusCode == 2)
                {
                    NLogHelper.LogDebug($"节目协议：设备【{device.Sn}】节目暂停中，不可下载");
                    return NotDownloadable();
                }
            }
            else
            {
                NLogHelper.LogDebug($"节目协议：设备【{device.Sn}】GetPlayState 无有效数据，尝试局部更新回退，Code: {response.Code}");
            }

            // Reached for a failed response, null data, or a status other than 1 and 2. Without
            // monitoring-control support the result is not downloadable, and partial update files
            // are never queried.
            var isSupport = device.GetIsSupportMonitoringControl();
            if (isSupport)
            {
                var isHasPartialUpate = await HasPartialUpdateFilesAsync(device);
                if (isHasPartialUpate)
                {
                    return BuildPartialUpdateOnlyContext(device);
                }
            }
            return NotDownloadable();
        }

        private static PlaybackContext BuildPlayingContext(DeviceModel device, ProgramInfo programInfo)
        {
            // A playing program without an identifier goes straight to the partial-update-only
            // builder, so neither monitoring-control support nor the presence of partial update
            // files is checked on this path.
            if (string.IsNullOrEmpty(programInfo.identifier))
            {
                // 无 identifier → 仅局部更新场景
                return BuildPartialUpdateOnlyContext(device);
            }

            return new PlaybackContext
            {
                CanDownload = true,
                Identifier = programInfo.identifier,
                IsPartialUpdateOnly = false,
                ProgramDisplayName = string.IsNullOrEmpty(programInfo.name) ? null : programInfo.name
            };
        }

        /// <summary>
        /// 仅局部更新场景构造（需开启 ProgramCompressPartialUpdate 能力集）
        /// </summary>
        private static PlaybackContext BuildPartialUpdateOnlyContext(DeviceModel device)
        {
            // Without the capability the answer is the same not-downloadable context that a paused
            // program gets.
            if (!device.GetIsSupportProgramCompressPartialUpdate())
            {
                NLogHelper.LogInfo($"节目协议：设备【{device.Sn}】仅局部更新场景，未开启 ProgramCompressPartialUpdate 能力集，不允许下载");
                return NotDownloadable();
            }

            NLogHelper.LogInfo($"节目协议：设备【{device.Sn}】仅局部更新场景，允许下载");
            return new PlaybackContext
            {
                CanDownload = true,
                Identifier = null,
                IsPartialUpdateOnly = true,
                ProgramDisplayName = null
            };
        }

        private static PlaybackContext NotDownloadable()
        {
            return new PlaybackContext
            {
                CanDownload = false,
                Identifier = null,
                IsPartialUpdateOnly = false,
                ProgramDisplayName = null
            };
        }

        /// <summary>
        /// Turns the callback-based GetPartialUpdate into a task. The task completes only when the
        /// callback runs, and TrySetResult ignores any later callback. Files count as present only
        /// when the outer and inner results both report success and FileNames has at least one
        /// entry; a null result gives false.
        /// </summary>
        private static Task<bool> HasPartialUpdateFilesAsync(DeviceModel device)
        {
            var tcs = new TaskCompletionSource<bool>();
            PartialUpdateService.Instance.SetDeviceModel(device);
            PartialUpdateService.Instance.GetPartialUpdate((result =>
            {
                var hasFiles = result != null
                               && result.IsSuccess
                               && result.Data != null
                               && result.Data.IsSuccess
                               && result.Data.FileNames != null
                               && result.Data.FileNames.Length > 0;
                tcs.TrySetResult(hasFiles);
            }));
            return tcs.Task;
        }
    }
}
