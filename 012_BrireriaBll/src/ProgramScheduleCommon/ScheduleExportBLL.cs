/*
 * Exports a schedule, meaning a named set of playlists, to a chosen folder as a package. It
 * fetches the playlists for the schedule and device and rasterizes each one. In play mode it also
 * transcodes images and videos and runs point-to-point conversion. It then writes the converted
 * plan list as JSON under program/<schedule name>, copies the media that JSON refers to into a
 * media folder while reporting progress, and writes an entry keyed by the JSON's MD5 into
 * command.json at the export root. The steps must run in this order because the media list and the
 * MD5 only exist after the JSON step, and SetUDiskPlayCommandFile later rewrites the flags of that
 * command.json.
 */
using Newtonsoft.Json;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;
using Brireria.Base.Log;
using System;
using System.Collections.Generic;
using System.IO;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Impl.AiBeautify;
using USBProgram = Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Bll.Schedule;
using System.Linq;
using System.Threading;
using Brireria.Bll.Base.Threading;

namespace Brireria.Bll.ProgramScheduleCommon
{


    /// <summary>
    /// 排期（方案包）导出 BLL 主类
    /// </summary>
    public class ScheduleExportBLL
    {
        /// <summary>
        /// Runs the whole export and returns true only after the command file is written. In play
        /// mode, progress is 35 after the JSON step, moves from 35 to 95 during copying, then
        /// reaches 100; otherwise copying spans 5 to 99 and ends at 100. A cancel seen during
        /// rasterization or transcoding escapes as OperationCanceledException whatever
        /// throwOnCancellation says, while a cancel found during copying goes through
        /// ReportFailure.
        /// </summary>
        public static bool ExportSchedule(ScheduleData scheduleModel, DeviceModel deviceModel, string selectPath, 
            bool isPlay, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, 
            bool resetCommandFile = false, Action<ExportErrorCode> onFailure = null,
            bool throwOnCancellation = false, Action<ExportErrorCode> exportErrorCodeCallback = null,
            Action<ExportErrorCode> onFailCode = null)
        {
            // The failure callback goes by three names among the callers.
            onFailure ??= exportErrorCodeCallback ?? onFailCode;
            // Every failure path passes its code to onFailure, then reports Failed at progress 0,
            // and returns false; with throwOnCancellation a cancel throws OperationCanceledException
            // instead.
            bool ReportFailure(ExportErrorCode code, string message)
            {
                // onFailure runs first, so callers get the code even when the call below throws
                // and the Failed progress report is never sent.
                onFailure?.Invoke(code);
                if (throwOnCancellation && code == ExportErrorCode.Cancel)
                {
                    // This throws only if the token really is cancelled; otherwise execution falls
                    // through to the ordinary failure report.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                updateProgress?.Invoke(ProgressStatus.Failed, 0, message);
                return false;
            }

            string exportRootPath = ImportExportShared.GetExportPath(selectPath);
            string commandFilePath = Path.Combine(exportRootPath, "command.json");
            if (resetCommandFile)
            {
                // The reset happens before the existence lookup below, so that lookup reads the
                // cleared file.
                CommandJsonMergeHelper.ResetCommandFile(commandFilePath);
            }
            IsExsitProgram(scheduleModel.Name, commandFilePath);
            // A false return and a null list both end the export as ProgramMissing before anything
            // is written.
            if (!NormalSingleton<ScheduleListService>.Instance.GetPlaylistByScheduleModel(scheduleModel, deviceModel, out List<PlayListData> playListDatas) || playListDatas == null)
            {
                NLogHelper.LogError("GetPlaylistByScheduleModel empty");
                return ReportFailure(ExportErrorCode.ProgramMissing,
                    ResourceDictionaryManager.GetResource(
                        "Program_Import_Failed_ProgramNotExist"));
            }

            // One rasterizer instance is shared by all playlists of the schedule.
            var rasterizer = new AiBeautifyRasterizer();
            for (int r = 0; r < playListDatas.Count; r++)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each playlist makes a round trip through JSON: it is serialized, rasterized
                    // as text and deserialized, and the list entry is replaced only when the
                    // result parses to a non-null playlist.
                    var json = JsonConvert.SerializeObject(playListDatas[r]);
                    var final = rasterizer.RasterizePlayListJson(json, cancellationToken);
                    var newPl = JsonConvert.DeserializeObject<PlayListData>(final);
                    if (newPl != null)
                    {
                        playListDatas[r] = newPl;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown ahead of the general catch, so it is not logged and
                    // swallowed like other errors.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other rasterization error keeps the original playlist, so one bad
                    // playlist does not stop the export.
                    NLogHelper.LogWarn(LogModuleType.Bll,
                        $"排期导出 Rasterize 失败按原稿导出 schedule={scheduleModel.Name} pl={playListDatas[r].Uuid} err={ex.Message}");
                }
            }

            if (isPlay)
            {
                // The linked source is cancelled along with the caller's token and is disposed at
                // the end of this block, after point-to-point conversion has used its token.
                using var transcodeLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                PublishPreprocessCallback? publishPreprocessCallback = null;
                // Without a progress sink no callback is built, and transcoding reports nothing.
                if (updateProgress != null)
                    publishPreprocessCallback = (PublishPreprocessProgress p) => updateProgress(ProgressStatus.Transcoding,
                        PublishPreprocessProgressMapper.ToUdishTranscodingInternal(p), "");
                var overspecManager = new OverspecManager();
                // Image conversion returns nothing to check; only the video step below can fail
                // the export.
                overspecManager.PicTranscodingProtocolConversion(playListDatas);
                var overSpecMessage = string.Empty;
                var overspecCode = overspecManager.VideoTranscodingProtocolConversion(playListDatas, deviceModel,
                    transcodeLinkedCts, publishPreprocessCallback,
                    ref overSpecMessage);
                // Any code other than NONE fails the export with the message the transcoder filled
                // in through the ref parameter.
                if (overspecCode != OverspecManager.OverSpecCode.NONE)
                {
                    NLogHelper.LogError($"ExportSchedule VideoTranscodingProtocolConversion failed: {overSpecMessage}");
                    return ReportFailure(ExportErrorCode.TranscodeFailed, overSpecMessage);
                }

                // Sizes are refreshed after transcoding so that FileSize, which later becomes Size
                // in command.json, reflects the transcoded files rather than the originals.
                OverspecManager.RefreshPlayListFileSizesAfterTranscoding(playListDatas);
                scheduleModel.FileSize = playListDatas.Sum(p => p.GetOwnFileSize(p));

                // Point-to-point conversion runs only in play mode, once per playlist, after
                // transcoding has finished.
                var pointPointCovert = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.NormalProtocol);
                foreach (var item in playListDatas)
                {
                    pointPointCovert.PointToPointConverter(item, deviceModel, transcodeLinkedCts.Token);
                }
            }

            // CreateScheduleJsonFile fills these: mediaList with the files CopyMediaFile must
            // copy, and jsonFileMd5 with the identifier for the command entry.
            List<DesUnit> mediaList = new List<DesUnit>();
            string jsonFileMd5 = string.Empty;
            if (!CreateScheduleJsonFile(scheduleModel, isPlay, deviceModel, playListDatas, exportRootPath, ref mediaList, ref jsonFileMd5))
            {
                NLogHelper.LogError("ExportPlayList CreatePlaylistJsonFile failed");
                return ReportFailure(ExportErrorCode.ProtocolFailed,
                    ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            // In play mode the value is fixed at 35; otherwise it comes from the shared
            // overall-progress mapping for this stage.
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing,
                isPlay ? 35 : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.ProtocolProcessing, 100), 
                "");

            // CopyMediaFile sets a specific code on every failure path, so Unknown remains only
            // when it returns true.
            ExportErrorCode mediaErrorCode = ExportErrorCode.Unknown;
            if (!CopyMediaFile(exportRootPath, mediaList, ref mediaErrorCode, updateProgress, cancellationToken, isPlay))
            {
                NLogHelper.LogError("ExportPlayList CopyMediaFile failed");
                // Only SpaceNotEnough and Cancel have their own text; other media codes share the
                // general export failure message.
                string errorStr = GetExportErrorString(mediaErrorCode);
                return ReportFailure(mediaErrorCode, errorStr);
            }

            // Marks the end of media copy before the command file is written.
            updateProgress?.Invoke(ProgressStatus.MediaCopy, isPlay ? 95 : 100, "");

            // The command file is written last, so command.json names the program only after its
            // JSON and media are in place.
            if (!ExportCommandFile(scheduleModel, jsonFileMd5, commandFilePath, isPlay))
            {
                NLogHelper.LogError("ExportSchedule ExportCommandFile failed");
                return ReportFailure(ExportErrorCode.CommandWriteFailed,
                    ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            return true;
        }


        /// <summary>
        /// 返回具体的错误信息
        /// </summary>
        /// <returns></returns>
        public static string GetExportErrorString(ExportErrorCode errorCode)
        {
            // Maps an export code to localized text; any code without its own case, CopyFailed
            // included, falls back to the general failure text.
            switch (errorCode)
            {
                case ExportErrorCode.SpaceNotEnough:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed_NotEnoughSpace");
                case ExportErrorCode.Cancel:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel");
                default:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed");
            }
        }


        /// <summary>
        /// 创建播放单的Json文件
        /// </summary>
        /// <param name="scheduleModel"></param>
        /// <param name="isPlay"></param>
        /// <param name="deviceModel"></param>
        /// <param name="playListDataLists"></param>
        /// <param name="exportRootPath"></param>
        /// <param name="mediaList"></param>
        /// <returns></returns>
        private static bool CreateScheduleJsonFile(ScheduleData scheduleModel, bool isPlay,
            DeviceModel deviceModel, List<PlayListData> playListDataLists,
            string exportRootPath, ref List<DesUnit> mediaList, ref string jsonFileMd5)
        {
            // The schedule name is used directly as a folder name under program.
            string programPath = Path.Combine(exportRootPath, "program", scheduleModel.Name);

            // 通过协议转换工厂获取普通协议转换器
            var protocolConvertNormal = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.NormalProtocol);
            var convertToJsonFile = new ConvertToJsonFile();

            // 将播放单数据转换为协议格式
            Planlist? planlistData =
                protocolConvertNormal.ToJson(scheduleModel, deviceModel, playListDataLists, ref mediaList, null, null, isPlay);

            // A null plan list fails before any JSON file is written, and jsonFileMd5 is left
            // unset.
            if (planlistData == null)
            {
                NLogHelper.LogError("CreateScheduleJsonFile planlistData == null");
                return false;
            }

            // 导出为文件
            var jsonSavePath = convertToJsonFile.ExportConvertProtocolToFile(planlistData, programPath);

            // The MD5 of the written JSON becomes the program identifier in command.json, so
            // re-exporting changed content produces a new identifier.
            jsonFileMd5 = FileManager.GetMD5WithFilePath(jsonSavePath, false);
            return true;
        }

        /// <summary>
        /// 将媒体文件从源路径收集到导出/导入介质的 media 文件夹下
        /// </summary>
        /// <returns></returns>
        private static bool CopyMediaFile(string exportRootPath, List<DesUnit> mediaList,
            ref ExportErrorCode errorCode, Action<ProgressStatus, int, string>? updateProgress,
            CancellationToken cancellationToken, bool isPlay = false)
        {
            // A null or empty list succeeds at once and reports the end-of-copy progress the loop
            // would have reached.
            if (mediaList == null || mediaList.Count == 0)
            {
                int progress = isPlay ? 95 : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.MediaCopy, 100);
                updateProgress?.Invoke(ProgressStatus.MediaCopy, progress, "");
                return true;
            }

            string mediaFolderPath = Path.Combine(exportRootPath, "media");
            int mediaCount = mediaList.Count;
            // Play mode spreads copying over 35 to 95, otherwise over 5 to 99. For example, play
            // mode with 4 files gives 15 per file, so file index 2 at 50% reports 35 + 30 + 7.5 =
            // 72.
            double progressRange = isPlay ? 60 : 94;
            double progressStart = isPlay ? 35.0 : 5.0;
            double progressPerFile = mediaCount > 0 ? progressRange / mediaCount : 0;

            for (int i = 0; i < mediaCount; i++)
            {
                // Cancellation is checked before each file, so a cancel between files stops the
                // loop and leaves files already copied in place.
                if (cancellationToken.IsCancellationRequested)
                {
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }

                var desUnit = mediaList[i];
                if (File.Exists(desUnit.Url) == false)
                {
                    NLogHelper.LogError($"desUnit.Url not exist Url={desUnit.Url}");
                    // A missing source is classified by ImportExportShared, so the failure code
                    // depends on why the path is unavailable rather than being a fixed value.
                    errorCode = ImportExportShared.ClassifyUnavailableSource(desUnit.Url);
                    return false;
                }

                var sourceFilePath = desUnit.Url;
                var destFilePath = Path.Combine(mediaFolderPath, desUnit.FileName);

                // This check also returns the source size in bytes, which the space check below
                // uses for the destination.
                if (!ImportExportShared.CheckSourceFileValid(sourceFilePath, out long fileMediaBytesSize))
                {
                    NLogHelper.LogError($"CheckSourceFileValid failed，sourceFile={sourceFilePath}");
                    errorCode = ImportExportShared.ClassifyUnavailableSource(sourceFilePath);
                    return false;
                }

                if (!ImportExportShared.CheckTargetSpaceEnough(destFilePath, fileMediaBytesSize))
                {
                    NLogHelper.LogError($"CheckTargetSpaceEnough failed，destFile={destFilePath}");
                    errorCode = ExportErrorCode.SpaceNotEnough;
                    return false;
                }

                // Outside play mode, a non-thumbnail file that ShouldSkipMediaCopy accepts is not
                // copied again, while thumbnails and every file in play mode are always copied. A
                // skipped file still moves progress to the end of its slot.
                if (!isPlay && desUnit.Type != "Thumbnail" &&
                    ImportExportShared.ShouldSkipMediaCopy(sourceFilePath, destFilePath))
                {
                    int skipProgress = (int)(progressStart + ((i + 1) * progressPerFile));
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, skipProgress, "");
                    continue;
                }

                ResultStatus copyResult = ImportExportShared.CopyFileToDesPath(sourceFilePath, destFilePath, (fileCopyProgress) =>
                {
                    // The per-file percentage is scaled into this file's slot, which starts at
                    // progressStart plus i slots.
                    double fileProgress = (fileCopyProgress / 100.0) * progressPerFile;
                    int totalProgress = (int)(progressStart + (i * progressPerFile) + fileProgress);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, totalProgress, "");
                }, cancellationToken);

                // Any result other than Failed or Canceled counts as success and the loop moves to
                // the next file.
                if (copyResult == ResultStatus.Failed)
                {
                    NLogHelper.LogError("CopyFileToDesPath failed");
                    errorCode = ExportErrorCode.CopyFailed;
                    return false;
                }
                else if (copyResult == ResultStatus.Canceled)
                {
                    NLogHelper.LogInfo("CopyFileToDesPath Canceled");
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// 方案导出 Command文件的生成
        /// </summary>
        /// <param name="scheduleData"></param>
        /// <param name="commandFilePath"></param>
        /// <returns></returns>
        private static bool ExportCommandFile(ScheduleData scheduleData, string identifier, string commandFilePath, bool isPlay)
        {
            // Every entry written here uses the same fixed thumbnail name.
            string thumName = "ScheduleThumb.png";

            // An empty identifier, as when no MD5 was produced, falls back to the schedule's Uuid.
            if (string.IsNullOrWhiteSpace(identifier)) { identifier = scheduleData.Uuid.ToString(); }
            // The entry starts with IsPlay false and IsImport true; SetUDiskPlayCommandFile can
            // change these flags later.
            var programInfo = new USBProgram.ProgramInfo
            {
                Name = scheduleData.Name,
                Identifier = identifier,
                IsPlay = false,
                IsImport = true,
                Size = scheduleData.FileSize,
                Url = scheduleData.Name,
                ThumbnailName = thumName,
                Version = "2.0",
            };

            if (isPlay)
            {
                // In play mode a new model is built holding this program, any entry with the same
                // name is removed first, and the result is saved to the command path. The non-play
                // path instead passes the entry to UpsertProgramInfo on the existing file.
                var usbProgramJsonModel = new USBProgram.USBProgramJsonModel();
                var existingProgram = usbProgramJsonModel.ProgramInfos.FirstOrDefault(x => x.Name == scheduleData.Name);
                if (existingProgram != null)
                {
                    usbProgramJsonModel.ProgramInfos.Remove(existingProgram);
                }
                usbProgramJsonModel.ProgramInfos.Add(programInfo);
                return CommandJsonMergeHelper.SaveJsonFile(usbProgramJsonModel, commandFilePath, true);
            }

            return CommandJsonMergeHelper.UpsertProgramInfo(commandFilePath, programInfo, false);
        }

        /// <summary>
        /// 设置U盘播放Command文件
        /// </summary>
        /// <param name="commandFilePath"></param>
        /// <param name="playmode"></param>
        /// <param name="copymode"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool SetUDiskPlayCommandFile(string commandFilePath, bool playmode, bool copymode, string password)
        {
            // Returns false without writing when the file is missing or GetJsonFileData gives
            // null.
            if (!File.Exists(commandFilePath)) { return false; }

            var modelCommand = GetJsonFileData(commandFilePath);
            if (modelCommand == null) { return false; }

            bool isPlayTemp = false;
            bool isImportTemp = false;
            // playmode false gives IsImport false and IsOverride false; playmode true gives
            // IsImport true and IsOverride equal to copymode. For example, playmode true with
            // copymode false gives IsPlay true, IsImport true and IsOverride false.
            if (playmode == false)
            {
                isPlayTemp = false;
                isImportTemp = false;
            }
            else
            {
                isPlayTemp = true;
                isImportTemp = copymode;
            }

            // The flags are applied to every program entry in the file, not only the latest
            // export, and IsPlay is set to true in every case.
            foreach (var item in modelCommand.ProgramInfos)
            {
                item.IsPlay = true;
                item.IsImport = isPlayTemp;
                item.IsOverride = isImportTemp;
            }

            // A null password adds no credentials; any other value, even an empty one, adds an
            // entry under the fixed user name admin next to any entries already present.
            if (password != null)
            {

                var authenticUserInfo = new AuthenticUserInfo
                {
                    PassWord = password,
                    UserName = "admin"
                };
                modelCommand.AuthenticUserInfos.Add(authenticUserInfo);
            }

            return CommandJsonMergeHelper.SaveJsonFile(modelCommand, commandFilePath, true);
        }


        /// <summary>
        /// 是否已存在
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static bool IsExsitProgram(string name, string commandFilePath)
        {
            // Reads command.json through FileManager.ObjectFromFileByBase64. A missing file, a
            // null model and a null entry list all return false, and names are compared with
            // ordinal string equality.
            if (File.Exists(commandFilePath))
            {
                var commandFileData = FileManager.ObjectFromFileByBase64<USBProgram.USBProgramJsonModel>(commandFilePath);
                if (commandFileData == null || commandFileData.ProgramInfos == null) return false;
                var exist = commandFileData.ProgramInfos.FirstOrDefault(x => x.Name == name);
                if (exist != null) { return true; }
            }

            return false;
        }

        /// <summary>
        /// 获取Jsonfile文件 commandFile
        /// </summary>
        /// <param name="commandFilePath"></param>
        /// <returns></returns>
        private static USBProgram.USBProgramJsonModel? GetJsonFileData(string commandFilePath)
        {
            // The result may be null, which SetUDiskPlayCommandFile treats as failure.
            var modelCommand = FileManager
                .ObjectFromFileByBase64<USBProgram.USBProgramJsonModel>(commandFilePath);
            return modelCommand;
        }

    }

}
