/*
 * Imports playlist programs from an export package: GetJsonFileData reads the package's
 * command.json, ImportPlayList checks that every listed program folder exists, and then
 * StartImport handles each program in order. StartImport loads the program's playlist0.json, gives
 * it a new identity, copies its media with space and path checks, fixes up borders, background
 * music and schedule constraints, and stores it through PlayListService. Progress is reported
 * through nested callbacks. Each program gets an equal share of 0–100, and inside a program the
 * file copy takes 0–90 and media info import takes 90–100. One error code is passed by ref through
 * every program's import.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Core.ProgramImport.Common;
using BLL.Program;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.ObjectModel;
using Brireria.Bll.Base.Threading;

namespace Brireria.Bll.ProgramScheduleCommon
{
    public class PlayListImportBLL
    {
        /// <summary>
        /// Returns whether all programs were imported, whether any scene's schedule was replaced
        /// because it was not permanently valid, and the first imported program's data. On cancel
        /// it returns false without a Failed progress report, and can still return the data of a
        /// program that was already stored.
        /// </summary>
        public static (bool result, bool isPlaylistNotPermanentlyValid, PlayListData playListData) ImportPlayList(string selectPath,
            List<string> programNames, Action<ProgressStatus, int, string> updateProgress,
            CancellationToken cancellationToken = default)
        {
            // The package root holds command.json plus the "program" and "media" folders that
            // StartImport reads.
            var rootPath = ImportExportShared.GetImportPath(selectPath, "");
            var commandPath = Path.Combine(rootPath, "command.json");
            var jsonData = GetJsonFileData(commandPath);
            if (jsonData == null)
            {
                updateProgress?.Invoke(ProgressStatus.Failed, 0,
                    ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
                return (false, false, null);
            }

            // GetJsonFileData can return a non-null model whose list the version filter has
            // emptied, so this case needs its own check.
            if (jsonData.ProgramInfos.Count < 1)
            {
                updateProgress?.Invoke(ProgressStatus.Failed, 0,
                    ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
                return (false, false, null);
            }

            var programFolder = "program";
            // All program folders are checked before anything is copied, so one missing folder
            // fails the import before any program is stored.
            foreach (var program in jsonData.ProgramInfos)
            {
                var dest = ImportExportShared.GetImportPath(selectPath, Path.Combine(programFolder, program.Url));
                if (!Directory.Exists(dest))
                {
                    updateProgress?.Invoke(ProgressStatus.Failed, 0,
                        ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramFolderNotExist"));
                    return (false, false, null);
                }
            }
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, 100, "");

            var programCount = jsonData.ProgramInfos.Count;
            // Equal share per program, e.g. 4 programs give 25 each; the check against zero guards
            // the division.
            var progressPerProgram = programCount > 0 ? 100.0 / programCount : 0;

            ImportErrorCode errorCode = ImportErrorCode.Success;
            PlayListData playListData = null;

            for (int i = 0; i < programCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, false, playListData);
                }

                var programBaseProgress = i * progressPerProgram;
                var (result, singleProgramData) = StartImport(jsonData.ProgramInfos[i], rootPath, programNames, ref errorCode,
                    (fileProgress) =>
                    {
                        // Maps a program's 0–100 into its slot, e.g. program index 2 of 4 at 50
                        // gives 50 + 12.5, truncated to 62.
                        var overallProgress = (int)(programBaseProgress + (fileProgress / 100.0 * progressPerProgram));
                        updateProgress?.Invoke(ProgressStatus.MediaCopy, overallProgress, "");
                    }, cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, false, playListData);
                }

                // errorCode may still hold NotPermanentlyValid from an earlier program, and that
                // maps to the generic import-file error text.
                if (!result)
                {
                    var errorString = GetImportErrorString(errorCode);
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, errorString);
                    return (false, false, playListData);
                }

                // Only the first program's data is returned; later programs are stored but not
                // returned.
                if (playListData == null)
                {
                    playListData = singleProgramData;
                }
            }

            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");
            // errorCode can only be NotPermanentlyValid or Success here, because SpaceNotEnough
            // always ends with a failed return.
            return (true, errorCode == ImportErrorCode.NotPermanentlyValid, playListData);
        }

        /// <summary>
        /// Only SpaceNotEnough has its own message; every other code, including Success and
        /// NotPermanentlyValid, gets the generic import-file error.
        /// </summary>
        public static string GetImportErrorString(ImportErrorCode errorCode)
        {
            return errorCode switch
            {
                ImportErrorCode.SpaceNotEnough => ResourceDictionaryManager.GetResource("Program_Import_Failed_NotEnoughSpace"),
                _ => ResourceDictionaryManager.GetResource("Program_Import_Failed_ImportFileError")
            };
        }

        /// <summary>
        /// Imports one program and stores it; it returns false on any failure or cancellation.
        /// errorCode is only written to set SpaceNotEnough or NotPermanentlyValid, and
        /// updateFileProgress receives values from 0 to 100.
        /// </summary>
        public static (bool, PlayListData) StartImport(ProgramInfo programInfo, string importRootPath, List<string> programNames, ref ImportErrorCode errorCode,
            Action<double> updateFileProgress, CancellationToken cancellationToken = default)
        {
            var sourceMedia = Path.Combine(importRootPath, "media");
            var sourceProgram = Path.Combine(importRootPath, "program");

            var dataFile = Path.Combine(importRootPath, "program", programInfo.Url, "playlist0.json");
            var playListData = FileManager.ObjectFromFile<PlayListData>(dataFile);
            if (playListData == null)
            {
                NLogHelper.LogError("StartImport failed,playListData == null");
                return (false, null);
            }

            Brireria.Core.Program.Utils.NormalizeWidgetRepeatCount(playListData);
            Brireria.Core.Program.Utils.NormalizeWidgetPageSwitchRemainDuration(playListData);
            // A new Uuid and creation time make the stored record distinct even when the same
            // package is imported again.
            playListData.Uuid = Guid.NewGuid().ToString();
            playListData.Name = ImportExportShared.GetUniqueProgramName(playListData.Name, ref programNames);
            playListData.DesktopCreatetime = DateTime.Now;

            var planlistPath = Path.Combine(sourceProgram, programInfo.Url, "planlist.json");
            // planlist.json is optional; when it is present, its Resources are passed to
            // GetMediaFiles along with the playlist.
            var planlist = File.Exists(planlistPath) ? FileManager.ObjectFromFile<Planlist>(planlistPath) : null;
            var resources = planlist?.Resources;

            var mediaList = ImportProgram.GetMediaFiles(playListData, true, resources);
            if (mediaList == null)
            {
                NLogHelper.LogError("StartImport failed,mediaList == null");
                return (false, null);
            }

            var fileCount = mediaList.Count;
            // Copying takes 90 of 100. Every list entry counts, including skipped text or unnamed
            // entries, so e.g. 3 entries get 30 each.
            var copyProgressWeight = fileCount > 0 ? 90.0 / fileCount : 0;
            var currentProgress = 0.0;

            for (int i = 0; i < fileCount; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return (false, null);
                }

                var model = mediaList[i];
                // Entries with no name or of text type have no file to copy, so they only use up
                // their progress share.
                if (model.Name == null || model.DesType == DesUnitType.Text)
                {
                    continue;
                }

                string sourceFolder = sourceMedia;
                string sourceFile = Path.Combine(sourceMedia, model.Name);
                string destFile = model.Url;
                // Thumbnails are read from a folder named after the program's Name under
                // "program", not from "media".
                if (model.Type == "Thumbnail")
                {
                    sourceFolder = Path.Combine(sourceProgram, programInfo.Name);
                    sourceFile = Path.Combine(sourceProgram, programInfo.Name, model.Name);
                }
                // The resolved source must stay inside its folder and pass the validity check,
                // which also yields the size used for the space check.
                if (!IsPathUnderFolder(sourceFolder, sourceFile)
                    || !ImportExportShared.CheckSourceFileValid(sourceFile, out var fileSize))
                {
                    // A missing or out-of-folder thumbnail is skipped, but any other bad media
                    // file fails the whole program.
                    if (model.Type == "Thumbnail")
                    {
                        continue;
                    }

                    NLogHelper.LogError($"CheckSourceFileValid failed，sourceFile={sourceFile}");
                    return (false, null);
                }

                if (!ImportExportShared.CheckTargetSpaceEnough(destFile, fileSize))
                {
                    NLogHelper.LogError($"CheckTargetSpaceEnough failed，destFile={destFile}");
                    errorCode = ImportErrorCode.SpaceNotEnough;
                    return (false, null);
                }

                // The loop index is copied into a local so the progress closure uses this file's
                // index, e.g. file 1 of 3 at 40% gives 30 + 12 = 42.
                var currentFileIndex = i;
                var result = ImportExportShared.CopyFileToDesPath(sourceFile, destFile, (fileCopyProgress) =>
                {
                    var fileProgressContribution = (fileCopyProgress / 100.0) * copyProgressWeight;
                    currentProgress = (currentFileIndex * copyProgressWeight) + fileProgressContribution;
                    updateFileProgress?.Invoke(currentProgress);
                }, cancellationToken);
                if (result == ResultStatus.Canceled)
                {
                    return (false, null);
                }
                if (result != ResultStatus.Success)
                {
                    NLogHelper.LogError($"CopyFileToDesPath failed");
                    return (false, null);
                }
            }

            // This is the last cancellation check; after it the media info import and the database
            // insert run without checking the token.
            if (cancellationToken.IsCancellationRequested)
            {
                return (false, null);
            }

            updateFileProgress?.Invoke(90);
            ProgramMediaHelper.ImportMediumFileInfos(mediaList, (importProgress) =>
            {
                const double remainingWeight = 10.0;
                // Media info import fills the last 10, e.g. 50% gives 95.
                var totalProgress = 90.0 + (importProgress / 100.0) * remainingWeight;
                updateFileProgress?.Invoke(totalProgress);
            });
            ProgramMediaHelper.RestoreRotatedVideoThumbs(playListData);
            var pathPage = Path.Combine(importRootPath, "program", programInfo.Url);
            var pathMsc = Path.Combine(importRootPath, "media");
            foreach (var scene in playListData.SceneItems)
            {
                UpdateBorderSource(scene);
                // The program folder is passed as UpdatePageMusic's third parameter's predecessor,
                // so audio group files are looked up under the program folder, and rewritten
                // sources point at the package media folder.
                UpdatePageMusic(scene, pathPage, pathMsc);

                // A scene whose first constraint is not the permanent form gets a single
                // constraint with exactly the end time and cron that CheckIsPermanentlyValid
                // accepts, and the caller is told through errorCode.
                if (!CheckIsPermanentlyValid(scene.Constraints))
                {
                    scene.Constraints = new List<Constraints>
                    {
                        new Constraints()
                        {
                            StartTime = "1970-01-01T00:00:00Z+08:00",
                            EndTime = "4012-01-01T23:59:59Z+08:00",
                            Cron = new List<string>{"0 0 0 ? * 1,2,3,4,5,6,7" },
                        }
                    };
                    errorCode = ImportErrorCode.NotPermanentlyValid;
                }
            }

            // A false result here fails the program after its media files have already been
            // copied.
            if (!InsertPlaylistToDataBase(playListData))
            {
                NLogHelper.LogError("StartImport failed,InsertPlaylistToDataBase failed");
                return (false, null);
            }

            NLogHelper.LogDebug($"StartImport success, programInfo.Name={programInfo.Name}");
            return (true, playListData);
        }

        private static void UpdateBorderSource(SceneData sceneData)
        {
            foreach (var container in sceneData.Page.WidgetContainers)
            {
                // Container borders whose BorderSource matches a known pattern style's Svalue take
                // that entry's style and image path; unmatched borders stay as they are.
                var border = MemberValue.PatternBorderStyles.FirstOrDefault(x => x.Svalue == container.Border.BorderSource);
                if (border != null)
                {
                    container.Border.Style = border.Mvalue;
                    container.Border.BorderSource = border.ImagePath;
                    container.Border.OriginalBorderSource = border.ImagePath;
                }
            }
        }

        //是否永久有效
        private static bool CheckIsPermanentlyValid(List<Constraints> constraints)
        {
            // Only the first constraint is checked: it needs one of two fixed end time strings and
            // a fixed first cron entry; a null or empty list counts as not permanent.
            if (constraints != null && constraints.Count > 0)
            {
                var checkItem = constraints[0];
                if (checkItem.EndTime == "4012-01-01T23:59:59Z+08:00" || checkItem.EndTime == "4012-01-01T24:00:00Z+08:00")
                {
                    if (checkItem.Cron != null && checkItem.Cron.Count > 0 && checkItem.Cron[0] == "0 0 0 ? * 1,2,3,4,5,6,7")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsPathUnderFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling such as "media2" matching base "media";
            // GetFullPath resolves ".." first, so "media\..\x" is rejected.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A page-level audio group file, when it loads, wins and ends the method. Otherwise each
        /// container's group is loaded, and if the page has no non-empty list of its own, the
        /// container lists are merged into one.
        /// </summary>
        private static void UpdatePageMusic(SceneData scene, string pathMsc, string packageMediaPath)
        {
            if (!string.IsNullOrWhiteSpace(scene.AudioGroup))
            {
                var pathAudio = Path.Combine(pathMsc, scene.AudioGroup);
                if (IsPathUnderFolder(pathMsc, pathAudio) && File.Exists(pathAudio))
                {
                    var audioListData = FileManager.ObjectFromFile<AudioListData>(pathAudio);
                    if (audioListData != null)
                    {
                        BackgroundAudioImportHelper.RewriteAudioSources(audioListData.audioList, packageMediaPath);
                        scene.Page.Border.AudioListData = audioListData;
                        return;
                    }
                }
            }

            foreach (var item in scene.Page.WidgetContainers)
            {
                if (!string.IsNullOrWhiteSpace(item.AudioGroup))
                {
                    var pathAudio = Path.Combine(pathMsc, item.AudioGroup);
                    if (IsPathUnderFolder(pathMsc, pathAudio) && File.Exists(pathAudio))
                    {
                        var audioListData = FileManager.ObjectFromFile<AudioListData>(pathAudio);
                        if (audioListData != null)
                        {
                            BackgroundAudioImportHelper.RewriteAudioSources(audioListData.audioList, packageMediaPath);
                            item.Border.AudioListData = audioListData;
                        }
                    }
                }
            }

            // This collects containers that already have non-empty audio, whether just loaded or
            // carried in the playlist JSON.
            var listData = scene.Page.WidgetContainers.Where(r => r.Border.AudioListData != null && r.Border.AudioListData.audioList.Count > 0).Select(r => r.Border.AudioListData).ToList();

            if (scene.Page.Border.AudioListData != null && scene.Page.Border.AudioListData.audioList.Count > 0)
            {
                // 设置了容器背景音乐的情况下,容器内没有设置背景音乐的容器使用此配置
                return;
            }

            var audioList = new AudioListData();
            foreach (var refData in listData)
            {
                if (refData == null)
                {
                    continue;
                }

                audioList.audioList.TryAddAll(refData.audioList);
                // The cap is checked after each whole list is added, e.g. lists of 3 and 4 give 7,
                // cut to the first 5.
                if (audioList.audioList.Count > 5)
                {
                    audioList.audioList = new ObservableCollection<AudioDetail>(audioList.audioList.Take(5));
                    break;
                }
            }

            // With no container audio, the page still gets an empty AudioListData.
            audioList.SetDurationTime();
            scene.Page.Border.AudioListData = audioList;
        }

        private static bool InsertPlaylistToDataBase(PlayListData playListData)
        {
            return NormalSingleton<PlayListService>.Instance.AddPlayList(playListData);
        }

        public static USBProgramJsonModel GetJsonFileData(string commandFilePath)
        {
            // The file is read as Base64-encoded JSON; a null result, a null list or an empty list
            // all return null.
            var jsonData = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            if (jsonData == null || jsonData.ProgramInfos == null || jsonData.ProgramInfos.Count < 1)
            {
                return null;
            }

            // Only programs with a version from 1.0 up to but not including 2.0 are kept, e.g.
            // "1.5" stays and "2.0" is dropped.
            jsonData.ProgramInfos = jsonData.ProgramInfos.Where(
                x => x.Version.ToDouble() < 2.0
                     && x.Version.ToDouble() >= 1.0).ToList();

            return jsonData;
        }
    }
}
