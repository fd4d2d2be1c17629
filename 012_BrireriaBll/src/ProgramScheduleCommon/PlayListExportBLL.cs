/*
 * Exports one playlist to a chosen location as a package: a command.json listing programs, the
 * playlist JSON and thumbnails under program/<name>, and media files under media. ExportPlayList
 * runs the stages in order: optional transcoding when isPlay, then CreatePlaylistJsonFile to write
 * the playlist and collect the media list, then CopyMediaFile to copy each entry, then
 * ExportCommandFile to record the program with the playlist JSON's MD5 as its identifier. Each
 * stage reports through updateProgress, and the first failure stops the export and passes an
 * ExportErrorCode to onFailure. SetUDiskPlayCommandFile later rewrites the play, import and
 * override flags, and an optional password, in an existing command file.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Publish;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Overspec;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brireria.Core.Program.Publish;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// Every member is static, so the only state shared between calls is the files under the export
    /// directory.
    /// </summary>
    public class PlayListExportBLL
    {
        /// <summary>
        /// 导出节目单
        /// </summary>
        public static bool ExportPlayList(PlayListData playlistData, DeviceModel deviceModel, string selectPath,bool isPlay, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, bool resetCommandFile = false, Action<ExportErrorCode> onFailure = null)
        {
            // Single exit for failures. It reports the code to onFailure, optionally pushes a
            // Failed progress with the message, and returns false so each stage can write return
            // Fail(...).
            bool Fail(ExportErrorCode code, string message, bool notifyProgress = true)
            {
                onFailure?.Invoke(code);
                if (notifyProgress)
                {
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, message);
                }

                return false;
            }

            var exportDirectoryPath = ImportExportShared.GetExportPath(selectPath);
            var commandFilePath = Path.Combine(exportDirectoryPath, "command.json");
            // The reset goes through CommandJsonMergeHelper before any later stage reads or writes
            // command.json.
            if (resetCommandFile)
            {
                CommandJsonMergeHelper.ResetCommandFile(commandFilePath);
            }
            IsExsitProgram(playlistData.Name, commandFilePath);
            // 变成旧节目BLL层第一个异步操作：转码
            if (isPlay)
            {
                // Transcoding runs under a token linked to the caller's, so cancelling the
                // caller's token also cancels the transcoder and PointToPointConverter.
                using (var transcodeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    try
                    {
                        Core.Program.Publish.PublishPreprocessCallback publishPreprocess = null;
                        // The preprocess callback is built only when a progress listener exists.
                        // It maps the transcoder's phase and unified percentage to an internal
                        // transcoding percentage, then forwards that value as
                        // ProgressStatus.Transcoding.
                        if (updateProgress != null)
                        {
                            publishPreprocess = p =>
                            {
                                var internalPct = PublishPreprocessProgressMapper.ToUdishTranscodingInternal(p);
                                NLogHelper.LogDebug(
                                    $"[MediaTransform] udish progress phase={p.Phase}, unified={p.UnifiedProgress}%, internalPct={internalPct}%");
                                updateProgress(ProgressStatus.Transcoding, internalPct, "");
                            };
                        }

                        var overspecMgr = new OverspecManager();
                        // Pictures are converted first and videos second. Only the video step
                        // returns a status, and any result other than SUCCESS aborts with its
                        // error text as the progress message.
                        overspecMgr.PicTranscodingProtocolConversion(new List<PlayListData> { playlistData });
                        var videoTranscodingError = string.Empty;
                        if (overspecMgr.VideoTranscodingProtocolConversion(
                                new List<PlayListData> { playlistData }, deviceModel,
                                transcodeCts, publishPreprocess, ref videoTranscodingError) != OverspecManager.OverSpecCode.SUCCESS)
                        {
                            NLogHelper.LogError($"ExportPlayList VideoTranscodingProtocolConversion failed: {videoTranscodingError}", null);
                            return Fail(ExportErrorCode.TranscodeFailed, videoTranscodingError);
                        }
                        // overspec 转码可能替换媒体/缩略图并更新 OwnFileSize；双机协议也可能替换路径。
                        OverspecManager.RefreshPlayListFileSizesAfterTranscoding(new List<PlayListData> { playlistData });
                        // After sizes are refreshed, the playlist is converted for the TCP
                        // protocol against the target device, still under the linked token.
                        ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.TCP)
                            .PointToPointConverter(playlistData, deviceModel, transcodeCts.Token);
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the transcoding block is logged and reported as
                        // TranscodeFailed, with the generic resource text rather than the
                        // exception message.
                        NLogHelper.LogError($"ExportPlayList overspec/transcode exception: {ex.Message}", ex);
                        return Fail(ExportErrorCode.TranscodeFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
                    }
                }
            }

            var mediaList = new List<DesUnit>();
            var jsonFileMd5 = string.Empty;
            // CreatePlaylistJsonFile fills mediaList with the files to copy and jsonFileMd5 with
            // the hash of playlist0.json; both values feed the later stages.
            if (!CreatePlaylistJsonFile(playlistData, deviceModel, exportDirectoryPath, isPlay, ref mediaList, ref jsonFileMd5))
            {
                NLogHelper.LogError("ExportPlayList CreatePlaylistJsonFile failed", null);
                return Fail(ExportErrorCode.ProtocolFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            // In play mode transcoding has used the range up to 35%, so protocol processing
            // reports 35. Otherwise the shared calculator places the completed ProtocolProcessing
            // stage.
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, isPlay ? 35 : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.ProtocolProcessing, 100.00), "");

            var errorCode = ExportErrorCode.Unknown;
            // This is the same program/<name> folder the playlist JSON was written to, so
            // thumbnails land next to it.
            var releasePath = Path.Combine(exportDirectoryPath, "program",playlistData.Name);

            if (!CopyMediaFile(exportDirectoryPath, mediaList, ref errorCode, updateProgress, cancellationToken, releasePath,isPlay))
            {
                NLogHelper.LogError("ExportPlayList CopyMediaFile failed", null);
                var errorString = GetExportErrorString(errorCode);
                return Fail(errorCode, errorString);
            }

            updateProgress?.Invoke(ProgressStatus.MediaCopy, isPlay ? 95 : 100, "");
            // Thumbnail entries exist only because CreatePlaylistJsonFile appended them; the first
            // one's file name becomes ThumbnailName in the command file.
            var thumbnailName = mediaList.FirstOrDefault(x => x.Type == "Thumbnail")?.FileName;

            if (string.IsNullOrEmpty(thumbnailName))
            {
                NLogHelper.LogError("thumbnail is null", null);
                // A missing thumbnail fails with ThumbnailMissing. In play mode the Failed
                // progress message is suppressed, so only onFailure learns of it.
                return Fail(ExportErrorCode.ThumbnailMissing, ResourceDictionaryManager.GetResource("Program_Export_Failed"), !isPlay);
            }

            // The MD5 of playlist0.json is passed in as the program identifier.
            if (!ExportCommandFile(playlistData, jsonFileMd5, commandFilePath, thumbnailName,isPlay))
            {
                NLogHelper.LogError("ExportPlayList ExportCommandFile failed", null);
                return Fail(ExportErrorCode.CommandWriteFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            
            return true;
        }
        public static string GetExportErrorString(ExportErrorCode errorCode)
        {

            // Only SpaceNotEnough and Cancel have dedicated resource strings. Every other code,
            // including CopyFailed and TranscodeFailed, falls back to the generic export failure
            // text.
            switch (errorCode)
            {
                case ExportErrorCode.SpaceNotEnough: return ResourceDictionaryManager.GetResource("Program_Export_Failed_NotEnoughSpace");
                case ExportErrorCode.Cancel: return ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel");
                default: return ResourceDictionaryManager.GetResource("Program_Export_Failed");
            }
        }

        /// <summary>
        /// 生成节目单json文件
        /// </summary>
        private static bool CreatePlaylistJsonFile(PlayListData playlistData, DeviceModel deviceModel, string exportRootPath, bool isUDiskPlay,
            ref List<DesUnit> mediaList, ref string jsonFileMd5)
        {
            // This path must match releasePath in ExportPlayList, because thumbnails are copied
            // there and playlist0.json is hashed from there.
            var programPath = Path.Combine(exportRootPath, "program",playlistData.Name);
            ConvertToJsonFile jsonFile = new ConvertToJsonFile();
            var convert = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.TCP);
            // 画廊也会创建 ffmpeg 生成对应图片
            List<brireria.Core.Device.Model.Publish.FileInfo> fileInfosR = new List<brireria.Core.Device.Model.Publish.FileInfo>();

            // ToJson returns the protocol playlist and, through ref, fills mediaList with media
            // entries. The thumbnail files it produces come back separately in fileInfosR. The
            // play-mode flag is passed both negated and as is.
            var jsonPlaylist = convert.ToJson(playlistData, deviceModel, ref mediaList, null, fileInfosR, !isUDiskPlay,false, isUDiskPlay,false);
            if (jsonPlaylist == null)
            {
                NLogHelper.LogError("ExportPlayList planlistData == null", null);
                return false;
            }


            jsonFile.ExportConvertProtocolToFile(jsonPlaylist, programPath);
            // Thumbnails are tagged Type "Thumbnail" so CopyMediaFile routes them to the program
            // folder and ExportPlayList can find the first one's name.
            mediaList.AddRange(fileInfosR.Select(x => new DesUnit
            {
                Type = "Thumbnail",
                Url = x.Path,
                FileName = x.Name
            }));
            var jsonFilePath = Path.Combine(programPath, "playlist0.json");
            // The hash is taken from playlist0.json in the program folder and later becomes the
            // command file identifier.
            jsonFileMd5 = FileManager.GetMD5WithFilePath(jsonFilePath);
            return true;
        }

        private static bool CopyMediaFile(string exportRootPath, List<DesUnit> mediaList, ref ExportErrorCode errorCode,
            Action<ProgressStatus, int, string>? updateProgress, CancellationToken cancellationToken, string programPath,bool isPlay=false)
        {
            // A null or empty list counts as success. Progress jumps to the end of the copy range
            // (95 in play mode) and nothing is copied.
            if (mediaList == null || mediaList.Count == 0)
            {
                int progress = isPlay ? 95 : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.MediaCopy, 100.00);
                updateProgress?.Invoke(ProgressStatus.MediaCopy, progress, "");
                return true;
            }

            var copyMediaPath = Path.Combine(exportRootPath, "media");
            var totalFiles = mediaList.Count;
            var progressRange = isPlay ? 60.00 : 94.00; // 文件拷贝占总进度的94%
            var progressStart = isPlay ? 35.00 : 5.00; // 5% (自动下发)35%
            // Non-play copying spans 5% to 99% and play copying spans 35% to 95%. With 4 files
            // outside play mode, progressPerFile = 94 / 4 = 23.5, so finishing index 0 reports 5 +
            // 1 × 23.5 = 28.5, truncated to 28.
            var progressPerFile = totalFiles > 0 ? progressRange / totalFiles : 0.00;
            // 使用文件拷贝进度回调
            for (var i = 0; i < totalFiles; i++)
            {
                // Cancellation is checked between files. A copy already in progress is cancelled
                // through the token handed to CopyFileToDesPath.
                if (cancellationToken.IsCancellationRequested)
                {
                    errorCode =ExportErrorCode.Cancel; 
                    return false;
                }

                var desUnit = mediaList[i];
                if (!File.Exists(desUnit.Url))
                {
                    NLogHelper.LogError("desUnit.Url not exist Url=" + desUnit.Url, null);
                    // A missing source gets its code from ClassifyUnavailableSource rather than a
                    // fixed value.
                    errorCode = ImportExportShared.ClassifyUnavailableSource(desUnit.Url);
                    return false;
                }
                // Bin entries take their destination name from the source file's name, replacing
                // FileName.
                if (desUnit.Type == MediaTypeEnum.Bin.ToString())
                    desUnit.FileName = Path.GetFileName(desUnit.Url); 
                var sourceMediaName = desUnit.Url;

                // Thumbnails go to programPath (program/<name>) and every other entry goes to the
                // shared media folder.
                var desMediaName = Path.Combine(desUnit.Type == "Thumbnail" ? programPath : copyMediaPath, desUnit.FileName);

                // 使用共享的校验逻辑
                if (!ImportExportShared.CheckSourceFileValid(sourceMediaName, out var fileLength))
                {
                    NLogHelper.LogError("CheckSourceFileValid failed，sourceFile=" + sourceMediaName, null);
                    errorCode = ImportExportShared.ClassifyUnavailableSource(sourceMediaName);
                    return false;
                }
                if (!ImportExportShared.CheckTargetSpaceEnough(desMediaName, fileLength))
                {
                    NLogHelper.LogError("CheckTargetSpaceEnough failed，destFile=" + desMediaName, null);
                    errorCode = ExportErrorCode.SpaceNotEnough;
                    return false;
                }

                // BIN 已由转码流程落到导出包内：目标同名、大小一致时跳过重复拷贝（画廊大文件开销大）
                if (!isPlay
                    && desUnit.Type != "Thumbnail"
                    && ImportExportShared.ShouldSkipMediaCopy(sourceMediaName, desMediaName))
                {
                    var progressForCurrentFile = (int)(progressStart + (i + 1) * progressPerFile);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, progressForCurrentFile, "");
                    continue;
                }

                // Progress within a file scales its 0–100 copy percentage into that file's slice.
                // For index 2 of 4 at 50% outside play mode: 5 + 2 × 23.5 + 0.5 × 23.5 = 63.75,
                // reported as 63.
                var copyResult = ImportExportShared.CopyFileToDesPath(sourceMediaName, desMediaName, fileCopyProgress =>
                {
                    // 计算当前文件在总进度中的百分比
                    var currentFilePercent = (fileCopyProgress / 100.00) * progressPerFile;
                    var totalProgress = (int)(progressStart + i * progressPerFile + currentFilePercent);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, totalProgress, "");
                }, cancellationToken);

                // Failed maps to CopyFailed and Canceled maps to Cancel; any other status moves on
                // to the next file.
                if (copyResult == Base.Threading.ResultStatus.Failed)
                {
                    NLogHelper.LogError("CopyFileToDesPath failed", null);
                    errorCode = ExportErrorCode.CopyFailed;
                    return false;
                }
                
                if (copyResult == Base.Threading.ResultStatus.Canceled)
                {
                    NLogHelper.LogInfo($"CopyFileToDesPath Canceled");
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }
            }
            return true;
        }
      
        /// <summary>
        /// 导出command
        /// </summary>
        private static bool ExportCommandFile(PlayListData palylistData, string identifier, string commandFilePath, string thumbName,bool isPlay)
        {
            // When no MD5 is available, the playlist's Uuid is used as the identifier instead.
            if (string.IsNullOrWhiteSpace(identifier))
            {
                identifier = palylistData.Uuid.ToString();
            }
            // The entry is written with IsPlay false and IsImport true; SetUDiskPlayCommandFile
            // switches these flags later. Size comes from OwnFileSize, which the play path
            // refreshes after transcoding.
            var programInfo = new ProgramInfo
            {
                Name = palylistData.Name,
                Identifier = identifier,
                IsPlay = false,
                IsImport = true,
                Size = System.Convert.ToInt64(palylistData.OwnFileSize),
                Url = palylistData.Name,
                ThumbnailName = thumbName,
                Version = "1.0"
            };

            // Play mode builds a freshly constructed model instead of reading the file, then saves
            // it over commandFilePath. The file therefore holds that model's entries plus this
            // one, while the other mode upserts into the existing file.
            if (isPlay)
            {
                var usbProgramJsonModel = new USBProgramJsonModel();
                var existsProgram = usbProgramJsonModel.ProgramInfos.FirstOrDefault(x => x.Name == palylistData.Name);
                if (existsProgram != null)
                {
                    usbProgramJsonModel.ProgramInfos.Remove(existsProgram);
                }
                usbProgramJsonModel.ProgramInfos.Add(programInfo);
                return CommandJsonMergeHelper.SaveJsonFile(usbProgramJsonModel, commandFilePath);
            }
            else
            {
                return CommandJsonMergeHelper.UpsertProgramInfo(commandFilePath, programInfo);
            }
        } 


        /// <summary>
        /// 设置U盘播放模式
        /// </summary>
        public static bool SetUDiskPlayCommandFile(string commandFilePath, bool playmode, bool copymode, string? password)
        {
            // Returns false when the file is missing or cannot be read into a model.
            if (!File.Exists(commandFilePath)) return false;
            var programInfojsonModel = GetJsonFileData(commandFilePath);
            if (programInfojsonModel == null) return false;

            // With playmode off, IsImport and IsOverride are both cleared and copymode is ignored.
            // With it on, IsImport is set and IsOverride follows copymode. IsPlay is set on every
            // entry either way.
            bool isCopyMode, isPasswordMode;
            if (!playmode)
            {
                isPasswordMode = false;
                isCopyMode = false;
            }
            else
            {
                isPasswordMode = true;
                isCopyMode = copymode;
            }
            foreach (var item in programInfojsonModel.ProgramInfos)
            {
                item.IsPlay = true;
                item.IsImport = isPasswordMode;
                item.IsOverride = isCopyMode;
            }

            // Any non-null password, including an empty string, appends an admin user entry, and
            // each such call appends another one.
            if(password != null)
            {
                var userInfo = new AuthenticUserInfo()
                {
                    PassWord = password,
                    UserName = "admin",                   
                };

                programInfojsonModel.AuthenticUserInfos.Add(userInfo);
            }
            return CommandJsonMergeHelper.SaveJsonFile(programInfojsonModel, commandFilePath);
        }

        /// <summary>
        /// 查找命令json文件字段中，是否存在节目
        /// </summary>
        private static bool IsExsitProgram(string name, string commandFilePath)
        {
            // Returns true only when the file exists, reads into a model with a ProgramInfos list,
            // and contains an entry whose name matches exactly under ordinal, case-sensitive
            // comparison.
            if (!File.Exists(commandFilePath))
                 return false;
            USBProgramJsonModel usbdeviceModel = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            
            if (usbdeviceModel == null || usbdeviceModel.ProgramInfos == null)
                return false;
            
            return usbdeviceModel.ProgramInfos.FirstOrDefault(x=>x.Name==name)==null?false:true;
        }


        /// <summary>
        /// 根据命令json文件路径，获取json文件中内容
        /// </summary>
        private static USBProgramJsonModel GetJsonFileData(string commandFilePath)
        {
            // Uses the same FileManager.ObjectFromFileByBase64 reader as IsExsitProgram and
            // returns its result unchanged; SetUDiskPlayCommandFile checks that result for null.
            return FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
        }
    }
}
