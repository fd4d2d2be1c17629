/*
 * Imports schedules from an exported folder: reads the program list from command.json, checks that
 * each program folder exists, then imports each program in turn. For each program it loads the
 * planlist and its playlists, copies the referenced media into place, registers the media, and
 * writes the schedule, schedule-playlist relations and playlists to the database. Schedule and
 * playlist names are made unique against the caller's lists, which grow as each program is
 * imported. Progress is reported through callbacks: a 0–100 range split evenly across programs,
 * and inside each program 0–90 for copying and 90–100 for media registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Core.ProgramImport.Common;
using Brireria.Bll.Base.Threading;

namespace Brireria.Bll.ProgramScheduleCommon
{
    public class ScheduleImportBLL
    {
        /// <summary>
        /// Returns true only when every program imports; cancellation returns false without a
        /// Failed report, while any other failure reports Failed with a resource text and stops at
        /// that program.
        /// </summary>
        public static bool ImportSchedule(
string selectPath,
List<string> scheduleNames,
List<string> programNames,
Action<ProgressStatus, int, string> updateProgress,
CancellationToken cancellationToken = default)
        {
            var importRootPath = ImportExportShared.GetImportPath(selectPath);
            // GetJsonFileData returns null when the file cannot be read or lists no programs, so a
            // missing or empty command.json takes the first failure branch.
            var programJsonModel = GetJsonFileData(Path.Combine(importRootPath, "command.json"));
            if (programJsonModel == null)
            {
                updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
                return false;
            }

            // The model is non-null here but may hold no programs, because GetJsonFileData drops
            // every entry whose version is outside [2, 3).
            if (programJsonModel.ProgramInfos.Count < 1)
            {
                updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
                return false;
            }

            // Checks every program folder before any copying starts, so a missing folder fails the
            // import before any media is copied.
            foreach (var item in programJsonModel.ProgramInfos)
            {
                if (!Directory.Exists(ImportExportShared.GetImportPath(selectPath, Path.Combine("program", item.Url))))
                {
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramFolderNotExist"));
                    return false;
                }
            }

            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, 100, "");

            var programCount = programJsonModel.ProgramInfos.Count;
            // Each program gets an equal share of the overall bar; with 4 programs the share is
            // 25.
            var progressPerProgram = programCount > 0 ? 100.0 / programCount : 0;

            for (int i = 0; i < programCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                var programBaseProgress = i * progressPerProgram;
                var prorgramInfo = programJsonModel.ProgramInfos[i];
                var errorCode = ImportErrorCode.Success;
                var importResult = StartImport(prorgramInfo, importRootPath, scheduleNames, programNames, ref errorCode, (fileProgress) =>
                {
                    // Maps a program's 0–100 progress into its share: with 4 programs, program i=2
                    // at 50 reports (int)(50 + 0.5 × 25) = 62.
                    var ct = (int)(programBaseProgress + (fileProgress / 100.0) * progressPerProgram);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, ct, "");
                }, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    return false;

                // errorCode stays Success unless StartImport sets it, which it does only for a
                // space shortage; any other failure maps to the generic import-error text.
                if (!importResult)
                {
                    var desString = GetImportErrorString(errorCode);
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, desString);
                    return false;
                }
            }
            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            return true;
        }
        /// <summary>
        /// 获取错误码对应的错误文本
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public static string GetImportErrorString(ImportErrorCode errorCode)
        {
            // SpaceNotEnough is the only code with its own text; every other value, Success
            // included, gets the generic import-file-error text.
            if (errorCode == ImportErrorCode.SpaceNotEnough)
                return ResourceDictionaryManager.GetResource("Program_Import_Failed_NotEnoughSpace");
            else
                return ResourceDictionaryManager.GetResource("Program_Import_Failed_ImportFileError");
        }
        /// <summary>
        /// 处理专辑
        /// 1. 插入媒体信息
        /// 2. 插入节目信息 - media
        /// 3. 插入节目信息 - des_unit
        /// </summary>
        /// <param name="programInfo"></param>
        /// <returns></returns>
        public static bool StartImport(
ProgramInfo programInfo,
string importRootPath,
List<string> scheduleNames,
List<string> programNames,
ref ImportErrorCode errorCode,
Action<double> updateFileProgress,
CancellationToken cancellationToken = default)
        {
            // Media files live under "media" and playlist, planlist and constraint files under
            // "program/<Url>" beneath the import root.
            var importMediaPath = Path.Combine(importRootPath, "media");
            var importProgramPath = Path.Combine(importRootPath, "program");
            var programFolder = Path.Combine(importProgramPath, programInfo.Url);
            // Rejects a Url that resolves outside the program folder, for example one containing
            // "..", before any file under it is read.
            if (!IsPathInside(importProgramPath, programFolder))
            {
                NLogHelper.LogError($"StartImport failed,program folder out of import path,Url={programInfo.Url}");
                return false;
            }
            var planList = FileManager.ObjectFromFile<Planlist>(
                Path.Combine(importRootPath, "program", programInfo.Url, "planlist.json"));
            if (planList == null)
            {
                NLogHelper.LogError($"StartImport failed,planlist == null");
                return false;
            }

            List<PlayListData> playListDataLists = new List<PlayListData>();
            var mediaList = new List<DesUnit>();
            // Loads every playlist first and collects all their media, so a bad playlist file
            // fails before any copy is made.
            foreach (var desUnitItem in planList.Playlists)
            {
                var playListFile = Path.Combine(importRootPath, "program", programInfo.Url, desUnitItem.FileName);
                if (!IsPathInside(programFolder, playListFile))
                {
                    NLogHelper.LogError($"StartImport failed,playlist file out of program folder,FileName={desUnitItem.FileName}");
                    return false;
                }
                var playListData = FileManager.ObjectFromFile<PlayListData>(playListFile);
                if (playListData == null)
                {
                    NLogHelper.LogError($"StartImport failed,playListData == null");
                    return false;
                }
                // 给播放列表赋新的uuid
                playListData.Uuid = Guid.NewGuid().ToString();
                // DesktopCreatetime is reset to the import time, alongside the fresh Uuid; the
                // relations built later take this new Uuid from the same object.
                playListData.DesktopCreatetime = DateTime.Now;
                var exportMediaList = ImportProgram.GetMediaFiles(playListData);
                if (exportMediaList == null)
                {
                    NLogHelper.LogError($"StartImport failed,mediaList == null");
                    return false;
                }
                mediaList.AddRange(exportMediaList);
                playListDataLists.Add(playListData);
            }

            var copyTotalCount = mediaList.Count;
            // Copying fills the 0–90 part of this program's progress; with 3 media files each file
            // is worth 30.
            var copyProgressWeight = copyTotalCount > 0 ? 90.0 / copyTotalCount : 0;
            double currentProgress = 0;

            for (int i = 0; i < copyTotalCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                var mediaFile = mediaList[i];
                // Entries without a name are skipped, but they stay in mediaList and are still
                // passed to ImportMediumFileInfos below.
                if (mediaFile.Name == null)
                    continue; // 媒体名空的跳过，无需处理

                var sourFile = Path.Combine(importMediaPath, mediaFile.Name);
                var sourceBasePath = importMediaPath;
                var destFile = mediaFile.Url;
                // 视频封面图片特殊处理
                if (mediaFile.Type == "Thumbnail")
                {
                    // Thumbnails are read from the folder of the program named on the entry, not
                    // from the shared media folder.
                    sourFile = Path.Combine(importProgramPath, mediaFile.ProgramName, mediaFile.Name);
                    sourceBasePath = importProgramPath;
                }
                // The first candidate must stay inside its base folder and pass
                // CheckSourceFileValid, which also supplies fileSize for the space check.
                if (!IsPathInside(sourceBasePath, sourFile) || !ImportExportShared.CheckSourceFileValid(sourFile, out var fileSize))
                {
                    // Fallback source: the Md5Suffixes name inside the media folder, checked the
                    // same way.
                    var oldSourceFile = Path.Combine(importMediaPath, mediaFile.Md5Suffixes);
                    if (!IsPathInside(importMediaPath, oldSourceFile) || !ImportExportShared.CheckSourceFileValid(oldSourceFile, out fileSize))
                    {
                        // A thumbnail found under neither name is skipped; any other missing media
                        // file fails the whole program.
                        if (mediaFile.Type == "Thumbnail")
                            continue;

                        NLogHelper.LogError($"CheckSourceFileValid failed，oldSourceFile={oldSourceFile}");
                        return false;
                    }
                    sourFile = oldSourceFile;
                }

                // The only failure that sets errorCode, which lets ImportSchedule show the
                // not-enough-space text.
                if (!ImportExportShared.CheckTargetSpaceEnough(destFile, fileSize))
                {
                    NLogHelper.LogError($"CheckTargetSpaceEnough failed，destFile={destFile}");
                    errorCode = ImportErrorCode.SpaceNotEnough;
                    return false;
                }

                var copyResult = ImportExportShared.CopyFileToDesPath(sourFile, destFile, (fileCopyProgress) =>
                {
                    var singleFileProgress = (fileCopyProgress / 100.0) * copyProgressWeight;
                    // Progress is the full weight of the files already done plus the fraction of
                    // this one: with weight 30, file i=1 at 50% gives 30 + 15 = 45.
                    currentProgress = (i * copyProgressWeight) + singleFileProgress;
                    updateFileProgress?.Invoke(currentProgress);
                }, cancellationToken);

                // Cancellation during a copy returns false without logging; any other non-success
                // status is logged as a copy failure.
                if (copyResult == ResultStatus.Canceled)
                    return false;
                else if (copyResult != ResultStatus.Success)
                {
                    NLogHelper.LogError($"CopyFileToDesPath failed");
                    return false;
                }
            }

            if (cancellationToken.IsCancellationRequested)
                return false;

            // Marks the end of copying before media registration reports its own 90–100 part.
            updateFileProgress?.Invoke(90);
            ProgramMediaHelper.ImportMediumFileInfos(mediaList, (importProgress) =>
            {
                // Maps registration progress into the last tenth: 50 gives 90 + 0.5 × 10 = 95.
                var ct = 90 + (importProgress / 100) * 10;
                updateFileProgress?.Invoke(ct);
            });

            // Runs only after the media records have been imported above.
            foreach (var playListData in playListDataLists)
            {
                ProgramMediaHelper.RestoreRotatedVideoThumbs(playListData);
            }

            // 播放列表、节目单数据插入数据库处理
            if (!InsertScheduleToDataBase(planList, playListDataLists, Path.Combine(importProgramPath, programInfo.Url), ref scheduleNames, ref programNames))
            {
                // The schedule and its relations are written before the playlists, so a playlist
                // insert failure below happens after they are already stored.
                NLogHelper.LogError($"StartImport failed,InsertScheduleToDataBase failed");
                return false;
            }
            // 播放列表节目数据插入到播放列表表
            if (!InsertPlaylistToDataBase(playListDataLists))
            {
                NLogHelper.LogError($"StartImport failed,InsertPlaylistToDataBase failed");
                return false;
            }

            NLogHelper.LogDebug($"StartImport success, programInfo.Name={programInfo.Name}");
            return true;
        }
        /// <summary>
        /// Adds playlists one by one and stops at the first one the service rejects, returning
        /// false.
        /// </summary>
        private static bool InsertPlaylistToDataBase(List<PlayListData> playListDataLists)
        {
            foreach (var playListData in playListDataLists)
            {
                if (!NormalSingleton<PlayListService>.Instance.AddPlayList(playListData))
                {
                    NLogHelper.LogError($"StartImport failed,InsertPlaylistToDataBase failed.Name={playListData.Name}");
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Builds the schedule, stores it, then stores each relation; a null schedule or any
        /// rejected insert returns false at that point.
        /// </summary>
        private static bool InsertScheduleToDataBase(Planlist planlist, List<PlayListData> playListDataLists, string importProgramPath, ref List<string> scheduleNames, ref List<string> programNames)
        {
            // This call also renames the playlists and appends the new names to the caller's name
            // lists through the ref parameters.
            var scheduleData = ConverToScheduleDataList(planlist, playListDataLists, importProgramPath, ref scheduleNames, ref programNames);
            if (scheduleData != null)
            {
                if (!NormalSingleton<ScheduleListService>.Instance.AddScheduleData(scheduleData))
                {
                    NLogHelper.LogError($"StartImport failed,AddScheduleData failed");
                    return false;
                }

                // A null relation list is allowed and simply adds no relations.
                if (scheduleData.RelationList != null)
                {
                    foreach (var relationData in scheduleData.RelationList)
                    {
                        if (!NormalSingleton<Schedule2PlayListService>.Instance.AddScheduleRelation(relationData))
                        {
                            NLogHelper.LogError($"StartImport failed,AddScheduleRelation failed");
                            return false;
                        }
                    }
                }

                return true;
            }
            else
            {
                NLogHelper.LogError($"StartImport failed,scheduleData == null");
                return false;
            }
        }
        /// <summary>
        /// 节目单数据转换
        /// </summary>
        /// <param name="planList"></param>
        /// <param name="playlistDataList"></param>
        /// <returns></returns>
        private static ScheduleData ConverToScheduleDataList(Planlist planList, List<PlayListData> playlistDataList, string importProgramPath, ref List<string> scheduleNames, ref List<string> programNames)
        {
            // With no playlists there is no source for the schedule's size, so the conversion
            // fails.
            if (playlistDataList.Count == 0)
            {
                NLogHelper.LogError($"playlistDataList.Count == 0");
                return null;
            }

            // The schedule takes its width and height from the first playlist only.
            var playListData = playlistDataList.First();
            var scheduleData = new ScheduleData();
            scheduleData.DesktopCreateTime = DateTime.Now;
            scheduleData.DesktopUpdateTime = DateTime.Now;
            // Adding the chosen name to scheduleNames makes a later program in the same import get
            // a different unique name.
            scheduleData.Name = ImportExportShared.GetUniqueProgramName(planList.Name, ref scheduleNames);
            scheduleData.Width = playListData.Width;
            scheduleData.Height = playListData.Height;
            scheduleNames.Add(scheduleData.Name);

            // ✅ 提前建立：播放列表名 -> 实际 playlistData 的映射
            var playlistDict = playlistDataList.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            // The dictionary above is keyed by the original names, while the renaming here changes
            // the same objects. Constraints still match by their exported names, and
            // matchedPlaylist.Name then yields the new unique name. Playlist names must be unique
            // ignoring case, since ToDictionary throws on a duplicate key.
            foreach (var playList in playlistDataList)
            {
                var newName = ImportExportShared.GetUniqueProgramName(playList.Name, ref programNames);
                programNames.Add(newName);
                playList.Name = newName;
            }

            // Each constraint file must lie inside the program folder and parse; either failure
            // aborts the whole conversion.
            foreach (var item in planList.ScheduleConstraints)
            {
                var scheduleConFile = Path.Combine(importProgramPath, item.FileName);
                if (!IsPathInside(importProgramPath, scheduleConFile))
                {
                    NLogHelper.LogError($"schedule constraints file out of program folder,FileName={item.FileName}");
                    return null;
                }
                var scheduleConData = FileManager.ObjectFromFile<ScheduleConstraints>(scheduleConFile);
                if (scheduleConData == null)
                {
                    NLogHelper.LogError($"scheduleConData == null");
                    return null;
                }

                // A constraint that names no loaded playlist is logged and skipped, not treated as
                // an error.
                foreach (var constraint in scheduleConData.Constraints)
                {
                    // ✅ 从字典中查找对应的 playlistData
                    if (!playlistDict.TryGetValue(constraint.Name, out var matchedPlaylist))
                    {
                        NLogHelper.LogError($"找不到对应的 playlistData，ConstraintName = {constraint.Name}");
                        continue;
                    }

                    // A constraint whose start time equals this fixed string is treated as the
                    // default and creates no relation.
                    if (constraint.StartTime == "1640-02-01T00:00:00Z+08:00")
                    {
                        NLogHelper.LogDebug($"constraint.StartTime 为默认值，跳过录入当前播放关系");
                        continue;
                    }

                    // Relation fields: priority falls back to 0 when absent, and duration and
                    // repeat count are always 0.
                    var conName = matchedPlaylist.Name;
                    // 播放列表－节目单关联表
                    var relationData = new Schedule2Playlist()
                    {
                        ScheduleUuid = scheduleData.Uuid,
                        PlaylistUuid = matchedPlaylist.Uuid,
                        ConstraintName = conName,
                        ConstraintDuration = 0,
                        ConstraintRepeatCount = 0,
                        ConstraintPriority = !constraint.Priority.HasValue ? 0 : constraint.Priority.Value,
                        ConstraintStartTime = constraint.StartTime,
                        ConstraintEndTime = constraint.EndTime
                    };
                    // Only the first cron entry is used; an empty list gives an empty cron.
                    relationData.ConstraintCron = constraint.Cron.Count > 0 ? ConvertCron(constraint.Cron[0]) : "";
                    
                    // isAllDay is nullable; both null and false become false.
                    relationData.ConstraintIsCheckAllDay = constraint.isAllDay == true;
                    scheduleData.RelationList.Add(relationData);
                }
            }

            return scheduleData;
        }

        /// <summary>
        /// Compares full paths case-insensitively. The trailing separator keeps a sibling folder
        /// from passing: with base "C:\imp\program", the path "C:\imp\programX\a" fails, while
        /// "C:\imp\program\a" passes.
        /// </summary>
        private static bool IsPathInside(string baseFolder, string path)
        {
            // GetFullPath resolves "." and ".." segments, so "program\..\x" is judged by where it
            // actually points.
            var basePath = Path.GetFullPath(baseFolder);
            if (!Path.EndsInDirectorySeparator(basePath))
                basePath += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a 6-field cron into 7 fields by appending "*": "0 0 8 * * ?" becomes "0 0 8 * * ?
        /// *". A 7-field cron is kept, and any other field count is logged and returns an empty
        /// string.
        /// </summary>
        private static string ConvertCron(string cron)
        {
            if (string.IsNullOrEmpty(cron))
                return string.Empty;
            var newCron = string.Empty;
            // Splits on single spaces, so a doubled space creates an empty field and changes the
            // count.
            var croneSplitStrs = cron.Split(' ');
            if (croneSplitStrs.Length == 6)
            {
                newCron = $"{cron} *";
            }
            else
            if (croneSplitStrs.Length == 7)
            {
                newCron = $"{cron}";
            }
            else
            {
                NLogHelper.LogError($"cron格式错误，{cron}");
            }
            

            return newCron;
        }

        /// <summary>
        /// Reads command.json through the Base64 variant of ObjectFromFile.
        /// </summary>
        public static USBProgramJsonModel GetJsonFileData(string commandFilePath)
        {
            var programJsonModel = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            // Null means no readable model or no program entries before filtering.
            if (programJsonModel == null || programJsonModel.ProgramInfos == null || programJsonModel.ProgramInfos.Count < 1)
            {
                return null;
            }

            // Keeps only versions from 2 up to but not including 3: "2.5" stays, while "3.0" and
            // "1.9" are dropped. The result can be empty, which the caller checks.
            programJsonModel.ProgramInfos = programJsonModel.ProgramInfos.Where(x => x.Version.ToDouble() < 3 && x.Version.ToDouble() >= 2).ToList();
            return programJsonModel;
        }
    }
}
