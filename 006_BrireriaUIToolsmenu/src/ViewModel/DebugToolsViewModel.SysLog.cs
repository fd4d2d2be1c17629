/*
 * Lets the debug tools view model pull three kinds of logs: the device system log, the host
 * application's log folder and a guard against closing the window while any download runs. The
 * system log path asks LogService for the device's log export, then downloads a fixed-name archive
 * from the export folder into LogPath. The application log path zips the local log folder in two
 * passes through temporary files, reporting 0–40% for the first pass and 40–100% for the second.
 * CopyFileAndZip is the shared fallback for files that cannot be zipped directly. The open-folder
 * commands select each result file in Explorer.
 */
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Device.Log;
using Brireria.Core.CommonConfig.Config;
using Brireria.Core.Device.Control.Tools.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.Common;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    public partial class DebugToolsViewModel : UiDeviceSelectedViewModel

    {
        #region 当前处于下载日志窗口，是否退出
        /// <summary>
        /// 判断是否下载中，如下载中则触发确认弹窗，选择确认，则关闭当前窗口，取消事件，则无任何操作
        /// </summary>
        /// <returns></returns>
        public bool CheckClosing()
        {
            // Stays true unless the dialog invokes the cancel callback, so closing is allowed when
            // nothing is downloading or no dialog could be shown.
            bool isClosing = true;

            if (IsDownLoadingSoftLog || IsDownLoadingSysLog || IsDownLoadingViplexExpressLog)
            {
                // The dialog is shown modally, so whichever callback the dialog invokes has
                // already set isClosing by the time it is returned.
                ShowDialogWindow(DialogType.NormalStyleDialog, ResourceDictionaryManager.GetResource("Debugging_ensureclose"),"", () =>
                {
                    isClosing = true;
                },
                        ()=> {
                        isClosing = false;
                });
            }
            return isClosing;
        }

        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action confirmCallback = null, Action cancelCallback = null)
        {
            // If the window's DataContext is not a DialogBoxViewModel, no dialog is shown and
            // neither callback runs.
            DialogWindow dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogViewModel)
            {
                dialogViewModel.SetDialogType(dialogType, "");
                if (string.IsNullOrEmpty(content))
                {
                    // An empty or null content falls back to a generic warning resource, so the
                    // dialog never appears blank.
                    content = ResourceDictionaryManager.GetResource("ScreenCtl_CommonWarning");
                }
                dialogViewModel.Content = content;
                dialogViewModel.ContentTip = contentTip;
                dialogViewModel.TipsVisibility = Visibility.Visible;
                dialogViewModel.CancelCallback = cancelCallback;
                dialogViewModel.ConfirmCallback = confirmCallback;
                dialogWindow.ShowDialog();
            }
        }
        #endregion

        #region 系统日志下载
        public bool IsDownLoadingSysLog
        {
            get { return _isdownLoadingSysLog; }
            set { SetProperty(ref _isdownLoadingSysLog, value); }
        }

        public int DownLoadingSysPercent
        {
            get { return _downLoadingSysPercent; }
            set { SetProperty(ref _downLoadingSysPercent, value); }
        }

        /// <summary>
        /// The chosen folder is the target for both the system log and the application log
        /// downloads.
        /// </summary>
        public string LogPath
        {
            get { return _logPath; }
            set
            {
                // The path is persisted to the common config only when SetProperty reports a
                // change, so setting the same value again writes nothing.
                if (SetProperty(ref _logPath, value))
                {
                    CommonConfigSp.GetInstance().UpdateLogPath(value);
                }
            }
        }
        public string SysLogFullPath
        {
            get { return _syslogFullPath; }
            set { SetProperty(ref _syslogFullPath, value); }
        }

        /// <summary>
        /// The getter builds a new command on every read, and its can-execute predicate always
        /// returns true.
        /// </summary>
        public DelegateCommand<DeviceModel> DeviceSysLogDownLoadCommand => new DelegateCommand<DeviceModel>(OnDeviceSysLogDownLoadCommand, (args) => { return true; });
        private void OnDeviceSysLogDownLoadCommand(DeviceModel device)
        {
            // The command argument is not used; the log service is pointed at CurrentDeviceModel
            // instead.
            LogService.Instance.SetDeviceModel(CurrentDeviceModel);
            // LogPath is captured here so that SysLogFullPath is built from the folder in effect
            // when the download started.
            var path = LogPath;
            NLogHelper.LogDebug($"开始下载系统日志：{path}");
            IsDownLoadingSysLog = true;
            DownLoadingSysPercent = 0;
            var logpath = string.Empty;
            // The service reports back through a callback; only on success does the file copy
            // start, and on failure the downloading flag is cleared at once.
            LogService.Instance.GetSysLogFtpPath(result =>
            {
                if (result.IsSuccess)
                {
                    CopyFile2Upan("logexport");

                    // Matches the local file name CopyFile2Upan writes into LogPath;
                    // OpenFolderCommand selects this file in Explorer.
                    SysLogFullPath = path + "\\UTP584S.tar.gz"; //拷贝完后确认文件格式
                    // The returned log path is only logged here; the download itself uses the
                    // fixed export folder passed above.
                    logpath = result.Data.LogPathModel;
                    NLogHelper.LogDebug($"SD卡拷贝日志成功:{logpath}");
                }
                else
                {
                    IsDownLoadingSysLog = false;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Fail);
                }
            });
        }

        /// <summary>
        /// 设备把打包好的系统日志放在导出目录 folder 下（固定名 UTP584S.tar.gz），
        /// 这里把它拷到本地日志目录 LogPath，进度写入 DownLoadingSysPercent，结束时清除下载中状态。
        /// </summary>
        private void CopyFile2Upan(string folder)
        {
            // The local copy always has the same name, so a later download into the same folder
            // overwrites the previous one.
            var localPath = Path.Combine(LogPath, "UTP584S.tar.gz");
            // Wraps a hand-built remote path in a successful result so the existing soft-log
            // download routine can be reused, e.g. folder "logexport" gives
            // "/logexport/UTP584S.tar.gz".
            var remote = ResultData<Brireria.Core.Device.Log.Model.LogZipPath>.Success(new Brireria.Core.Device.Log.Model.LogZipPath { ZipUrl = $"/{folder}/UTP584S.tar.gz" });
            LogService.Instance.DownloadRemoteSoftLogFile(remote, localPath, percent => DownLoadingSysPercent = percent, result =>
            {
                // Both outcomes clear the flag and reset progress before the result box is shown,
                // which also releases the CheckClosing guard.
                IsDownLoadingSysLog = false;
                DownLoadingSysPercent = 0;
                if (result.IsSuccess)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"), ResultType.Success);
                }
                else
                {
                    NLogHelper.LogDebug("拷贝系统日志失败：" + result.Message);
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Fail);
                }
            });
        }
        #endregion

        #region 上位机日志下载
        public bool IsDownLoadingViplexExpressLog
        {
            get { return _isdownLoadingViplexExpressLog; }
            set { SetProperty(ref _isdownLoadingViplexExpressLog, value); }
        }

        public int DownLoadingViplexExpressPercent
        {
            get { return _downLoadingViplexExpressPercent; }
            set { SetProperty(ref _downLoadingViplexExpressPercent, value); }
        }
        public string ViplexExpressLogFullPath
        {
            get { return _ViplexExpresslogFullPath; }
            set { SetProperty(ref _ViplexExpresslogFullPath, value); }
        }
        public DelegateCommand<DeviceModel> ViplexExpressLogDownLoadCommand => new DelegateCommand<DeviceModel>(OnViplexExpressLogDownLoadCommand, (args) => { return true; });
        /// <summary>
        /// Declared async void so the command can await short delays between files; any exception
        /// escaping the try block is caught below and reported as a failure.
        /// </summary>
        private async void OnViplexExpressLogDownLoadCommand(DeviceModel device)
        {
            NLogHelper.LogDebug($"下载上位机日志：{LogPath}");
            IsDownLoadingViplexExpressLog = true;
            DownLoadingViplexExpressPercent = 0;
            // The source is the application's log folder, while the zip name combines the app data
            // folder name with a timestamp down to the second, e.g. "<name>_20240101120000.zip".
            string logFolder = CommonFolderHelper.LogFilesFolder;
            // 使用临时文件夹避免在处理源文件时的冲突
            // 设置最终压缩文件的路径
            ViplexExpressLogFullPath = Path.Combine(
                LogPath,
                $"{CommonAppConfig.DefaultAppDataFolderName}_{DateTime.Now:yyyyMMddHHmmss}.zip");
            try
            {

                // GetRandomFileName gives only a name, so it is combined with the system temp
                // folder; a leftover file with the same name is deleted first.
                string tempZipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); //临时压缩文件     

                NLogHelper.LogDebug($"临时文件目录：{tempZipPath}");
                if (File.Exists(tempZipPath))
                {
                    File.Delete(tempZipPath);
                }
                NLogHelper.LogDebug($"下载上位机日志,复制文件，临时文件路径：{tempZipPath}");
                // Collects the "_copy" files made by the fallback path so they can be deleted once
                // the first archive is closed.
                List<string> tempFileList = new List<string>();

                // 压缩日志文件
                if (Directory.Exists(logFolder))
                {
                    // 获取所有文件和子目录
                    string[] allFiles = Directory.GetFiles(logFolder, "*", SearchOption.AllDirectories);
                    // With an empty folder the loop never runs, so the percentage formula is never
                    // divided by zero.
                    int totalFiles = allFiles.Length;
                    int processedFiles = 0;

                    // 创建ZIP文件流
                    using (var tempArchive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
                    {
                        foreach (var file in allFiles)
                        {
                            // 计算相对路径（保持目录结构）
                            string basePath = Directory.GetParent(logFolder)?.FullName ?? logFolder;
                            // Relative paths are taken from the parent of the log folder so each
                            // entry keeps the folder's own name, e.g. folder C:\App\Logs and file
                            // C:\App\Logs\a\b.log give the entry "Logs\a\b.log"; a root folder
                            // with no parent is used as its own base.
                            try
                            {
                                string relativePath = Path.GetRelativePath(basePath, file);
                                tempArchive.CreateEntryFromFile(file, relativePath);
                                NLogHelper.LogDebug($"下载上位机日志,复制文件， {file}到临时压缩文件{relativePath}");
                                // 添加短暂延迟让UI有机会刷新
                                await Task.Delay(5);

                                // 复制文件添加文件计数
                                processedFiles++;
                                // The first pass fills 0–40% of the bar: with 10 files, after 3
                                // the value is (int)(0.3 × 0.4 × 100) = 12.
                                DownLoadingViplexExpressPercent = (int)((double)processedFiles / totalFiles * 0.4 * 100);
                                NLogHelper.LogDebug($"下载上位机日志,复制文件，压缩进度: {DownLoadingViplexExpressPercent}%");
                            }
                            catch (Exception)
                            {
                                // A file that cannot be added directly, for example one still held
                                // open by the logger, is copied beside itself and the copy is
                                // zipped instead.
                                NLogHelper.LogDebug($"下载上位机日志,复制文件异常重试，{file}压缩过程中出现错误: ");
                                string copyFile = CopyFileAndZip(file, basePath, tempArchive);
                                if (!string.IsNullOrEmpty(copyFile))
                                {
                                    // The copy is recorded only when CopyFileAndZip returned a
                                    // path; a null result means the file is left out of the
                                    // archive.
                                    tempFileList.Add(copyFile); //删除备份的临时文件
                                }
                                await Task.Delay(5);

                                // 复制文件添加文件计数
                                processedFiles++;
                                // The file counts as processed whether or not the retry succeeded,
                                // so the bar still reaches 40% at the end of the first pass.
                                DownLoadingViplexExpressPercent = (int)((double)processedFiles / totalFiles * 0.4 * 100);
                                NLogHelper.LogDebug($"下载上位机日志,复制文件异常重试，进度: {DownLoadingViplexExpressPercent}%");
                            }

                        }
                    }

                    NLogHelper.LogDebug($"下载上位机日志,复制文件，完成{tempZipPath}，文件大小: {new FileInfo(tempZipPath).Length / 1024 / 1024:F2}MB");
                }
                else
                {
                    // A missing log folder ends the command here with a failure message, before
                    // any second archive is made.
                    NLogHelper.LogInfo("日志文件路径不存在 " + logFolder);
                    IsDownLoadingViplexExpressLog = false;
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Fail);
                    return;
                }
                // The copies are deleted only after the using block has written and closed the
                // first archive.
                if (tempFileList.Count > 0)
                {
                    foreach (var file in tempFileList)
                    {
                        FileHelper.TryDeleteFile(file);
                    }
                }


                // 第二次压缩：将第一次的ZIP文件再压缩一次
                // 所有的日志样本会合并到一起
                string tempFinalZipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // The second pass copies every entry of the first zip into a fresh archive, again
                // in the temp folder.
                if (File.Exists(tempFinalZipPath))
                {
                    File.Delete(tempFinalZipPath);
                }
                NLogHelper.LogDebug($"下载上位机日志，压缩文件，到：{tempFinalZipPath}");
                using (var tempArchive = ZipFile.Open(tempFinalZipPath, ZipArchiveMode.Create))


                {
                    using (var tempZipStream = File.OpenRead(tempZipPath))
                    using (var innerArchive = new ZipArchive(tempZipStream, ZipArchiveMode.Read))
                    {
                        // Counted from the first archive's entries, which can be fewer than the
                        // files found if both the direct add and the copy failed.
                        int totalFiles = innerArchive.Entries.Count;
                        int totalProcessed = 0;
                        foreach (var entry in innerArchive.Entries)
                        {
                            // Each entry is streamed across under the same full name, so the
                            // folder structure from the first pass is kept.
                            using (var entryStream = entry.Open())
                            using (var outputStream = tempArchive.CreateEntry(entry.FullName).Open())
                            {
                                entryStream.CopyTo(outputStream);
                            }

                            // 添加短暂延迟让UI有机会刷新
                            await Task.Delay(5);

                            // 复制文件添加文件计数
                            totalProcessed++;
                            // The second pass maps onto 40–100%: with 5 entries, after 2 the value
                            // is (int)(0.4 × 0.6 × 100) + 40 = 64.
                            DownLoadingViplexExpressPercent = (int)((double)totalProcessed / totalFiles * 0.6 * 100) + 40;
                            NLogHelper.LogDebug($"下载上位机日志，压缩文件，进度: {DownLoadingViplexExpressPercent}%");
                        }
                    }

                    // 添加目标路径中已有的文件（如果存在）
                    if (File.Exists(ViplexExpressLogFullPath))
                    {
                        // A file already at the target path is added to the new archive under its
                        // bare file name before it is replaced.
                        string fileName = Path.GetFileName(ViplexExpressLogFullPath);
                        tempArchive.CreateEntryFromFile(ViplexExpressLogFullPath, fileName);
                        NLogHelper.LogDebug($"下载上位机日志，压缩文件，文件 {fileName} 到最终压缩文件");
                    }
                }
                // The existing target is deleted first because File.Move does not overwrite an
                // existing destination.
                if (File.Exists(ViplexExpressLogFullPath))
                {
                    File.Delete(ViplexExpressLogFullPath);
                    NLogHelper.LogDebug("下载上位机日志，已删除原始文件 " + ViplexExpressLogFullPath);
                }
                // 将临时最终压缩文件重命名为最终压缩文件名
                File.Move(tempFinalZipPath, ViplexExpressLogFullPath);
                // Once the move succeeds the zip exists only at the target path, and the
                // first-pass temp zip is deleted next.
                NLogHelper.LogDebug("下载上位机日志，已将临时最终压缩文件重命名为 " + ViplexExpressLogFullPath);

                // 删除临时压缩文件
                File.Delete(tempZipPath);
                NLogHelper.LogDebug("下载上位机日志，已删除临时压缩文件 " + tempZipPath);

                DownLoadingViplexExpressPercent = BatchUpdateIntervalMs;
                IsDownLoadingViplexExpressLog = false;
                // Reached only after every step above succeeded; any exception skips it and lands
                // in the catch block instead.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadSuccess"), ResultType.Success);

            }
            catch (Exception ex)
            {
                // Only the message is logged, and the flag is cleared so the window can close
                // without a prompt.
                NLogHelper.LogDebug("下载上位机日志，压缩过程中出现错误: " + ex.Message);
                IsDownLoadingViplexExpressLog = false;
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RightItemLogLoadFail"), ResultType.Fail);
            }
        }
        #endregion

        #region 打开文件夹
        private void OpenDownloadFolder(string foldPath)
        {
            try
            {
                // The path must name an existing file, not a folder, because Explorer's /select
                // switch opens the parent folder with that file highlighted.
                if (!string.IsNullOrEmpty(foldPath) && File.Exists(foldPath))
                {
                    // 构造Explorer命令，使用/select,参数并将路径用双引号括起~
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "C:\\Windows\\explorer.exe",
                        Arguments = $"/select,\"{foldPath}\"",
                        UseShellExecute = true
                    });
                }
                else
                {
                    // Reached for an empty path, for example when no download has finished yet, or
                    // for a file that has since been moved or deleted.
                    NLogHelper.LogDebug("文件路径无效或文件不存在！");
                }
            }
            catch (Exception ex)
            {
                // Failures to start Explorer are only logged; the user sees no message.
                NLogHelper.LogDebug("无法打开文件夹：" + ex.Message);
            }
        }

        #region 日志下载
        /// <summary>
        /// Opens the folder of the downloaded system log.
        /// </summary>
        public ICommand OpenFolderCommand => new DelegateCommand<object>(OnOpenFolder, (arg) => { return true; });
        public void OnOpenFolder(object obj)
        {
            OpenDownloadFolder(SysLogFullPath);

        }
        /// <summary>
        /// Opens the folder of the soft log, using SoftLogFullPath.
        /// </summary>
        public ICommand OpenFolderCommand2 => new DelegateCommand<object>(OnOpenFolder2, (arg) => { return true; });
        public void OnOpenFolder2(object obj)
        {
            OpenDownloadFolder(SoftLogFullPath);

        }

        #endregion
        /// <summary>
        /// Opens the folder of the zipped application log.
        /// </summary>
        public ICommand OpenFolderCommand3 => new DelegateCommand<object>(OnOpenFolder3, (arg) => { return true; });
        public void OnOpenFolder3(object obj)
        {
            OpenDownloadFolder(ViplexExpressLogFullPath);
        }
        #endregion

        #region adb调试
        public DelegateCommand<DeviceModel> DebugADBCommand => new DelegateCommand<DeviceModel>(OnDebugADBCommand, (args) => { return true; });
        private void OnDebugADBCommand(DeviceModel device)
        {
            // Sends the current checkbox state to the device, so the binding is expected to have
            // updated IsDebugADBChecked before the command runs.
            SetADBState(IsDebugADBChecked);
        }
        /// <summary>
        /// Turns the callback-based read of the ADB state into an awaitable task that completes
        /// with the final checkbox value.
        /// </summary>
        private Task<bool> GetADBState()
        {
            var tcs = new TaskCompletionSource<bool>();
            ToolsService.Instance.GetADBStateInfo(result =>
            {
                // Resetting first means a failed read, missing data or an unknown value all leave
                // the box unchecked.
                IsDebugADBChecked = false;
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读ADB成功！");
                    if (result.Data.Value == ADBModel.USB_UNAVAILABLE)
                    {
                        IsDebugADBChecked = false;
                    }
                    else if (result.Data.Value == ADBModel.USB_AVAILABLE)
                    {
                        IsDebugADBChecked = true;
                    }
                    else
                    {
                        // An unrecognised value is logged with the number received, and the
                        // checkbox stays false.
                        NLogHelper.LogError($"ADB数据异常！Value={result.Data.Value}");
                    }
                }
                else
                {
                    NLogHelper.LogError("回读ADB失败！");
                }
                // TrySetResult, unlike SetResult, does not throw if the callback fires more than
                // once.
                tcs.TrySetResult(IsDebugADBChecked);
            });
            return tcs.Task;
        }
        #endregion
        #region 日志文件复制&压缩
        /// <summary>
        /// 压缩文件夹下所有文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="basePath"></param>
        /// <param name="tempArchive"></param>
        private static string CopyFileAndZip(string file, string basePath, ZipArchive tempArchive)
        {
            // Any failure, whether from the copy or from adding the entry, is logged and ends in a
            // null return.
            try
            {

                string extension = Path.GetExtension(file);
                // A file without an extension gets ".log" for its copy, e.g. C:\Logs\trace becomes
                // C:\Logs\trace_copy.log while C:\Logs\app.txt becomes C:\Logs\app_copy.txt.
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".log";
                }
                //拷贝一份后重新压缩
                string Name = Path.GetFileNameWithoutExtension(file);
                string directory = Path.GetDirectoryName(file);
                string newFilePath = "";
                if (string.IsNullOrEmpty(directory))
                {
                    // With no directory part, "_copy.log" is appended to the whole name, extension
                    // included.
                    newFilePath = file + "_copy.log";
                }
                else
                {
                    newFilePath = Path.Combine(directory, Name + "_copy" + extension);
                }
                // Any stale copy from an earlier run is removed before copying again with
                // overwrite enabled.
                FileHelper.TryDeleteFile(newFilePath);
                if (FileHelper.Copy(file, newFilePath, true))
                {
                    // The copy is zipped relative to the same base as the original, so it sits
                    // beside where the original entry would have been.
                    string relativePath = Path.GetRelativePath(basePath, newFilePath);
                    tempArchive.CreateEntryFromFile(newFilePath, relativePath);
                    // The caller owns this file and must delete it after the archive is closed.
                    return newFilePath;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(file + $"压缩过程中出现错误: Copy文件压缩失败", ex);
            }
            return null;
        }

        /// <summary>
        /// 先压缩一次后再次进行压缩
        /// </summary>
        /// <param name="logFolder"></param>
        /// <param name="fileB"></param>
        /// <returns></returns>
        public static bool CompressFilesAndCombine(string logFolder, string fileB)//压缩包路径
        {
            // Returns true only when both passes and the final move complete; any exception gives
            // false.
            try
            {
                // 使用临时文件夹避免在处理源文件时的冲突
                string tempZipPath = Path.GetRandomFileName();
                // Only a random file name is used, with no folder, so both temp zips are created
                // relative to the process's current directory.
                if (File.Exists(tempZipPath))
                {
                    File.Delete(tempZipPath);
                }
                NLogHelper.LogDebug($"开始压缩文件到：{tempZipPath}");
                List<string> tempFileList = new List<string>();
                // 压缩日志文件
                using (var tempArchive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
                {
                    // A missing folder is only logged here; the empty archive still goes through
                    // the second pass and is moved to fileB, and the method returns true.
                    if (Directory.Exists(logFolder))
                    {
                        // 获取所有文件和子目录
                        string[] allFiles = Directory.GetFiles(logFolder, "*", SearchOption.AllDirectories);
                        foreach (var file in allFiles)
                        {
                            // 计算相对路径（保持目录结构）
                            string basePath = Directory.GetParent(logFolder)?.FullName ?? logFolder;
                            // Same direct-add, copy-on-failure sequence as the application log
                            // command, but without progress reporting or UI delays.
                            try
                            {
                                string relativePath = Path.GetRelativePath(basePath, file);
                                tempArchive.CreateEntryFromFile(file, relativePath);
                            }
                            catch (Exception ex)
                            {
                                //文件占用异常
                                NLogHelper.LogError(file + $"压缩过程中出现错误: ", ex);
                                string copyFile = CopyFileAndZip(file, basePath, tempArchive);
                                if (!string.IsNullOrEmpty(copyFile))
                                {
                                    tempFileList.Add(copyFile); //删除备份的临时文件
                                }
                            }
                        }
                    }
                    else
                    {
                        NLogHelper.LogInfo("日志文件路径不存在 " + logFolder);
                    }
                }
                // Deleted only after the first archive is closed, because up to that point the
                // archive is still being written.
                if (tempFileList.Count > 0)
                {
                    foreach (var file in tempFileList)
                    {
                        FileHelper.TryDeleteFile(file);
                    }
                }

                // 第二次压缩：将第一次的ZIP文件再压缩一次
                // 所有的日志样本会合并到一起
                string tempFinalZipPath = Path.GetRandomFileName();
                if (File.Exists(tempFinalZipPath))
                {
                    File.Delete(tempFinalZipPath);
                }
                NLogHelper.LogDebug($"开始压缩文件到：{tempFinalZipPath}");
                using (var tempArchive = ZipFile.Open(tempFinalZipPath, ZipArchiveMode.Create))
                {
                    using (var tempZipStream = File.OpenRead(tempZipPath))
                    using (var innerArchive = new ZipArchive(tempZipStream, ZipArchiveMode.Read))
                    {
                        // Each entry is copied under its full name, so the structure of the first
                        // archive carries over unchanged.
                        foreach (var entry in innerArchive.Entries)
                        {
                            using (var entryStream = entry.Open())
                            using (var outputStream = tempArchive.CreateEntry(entry.FullName).Open())
                            {
                                entryStream.CopyTo(outputStream);
                            }
                        }
                    }

                    // 添加目标路径中已有的文件（如果存在）
                    if (File.Exists(fileB))
                    {
                        // An existing fileB is nested inside the new archive under its own name
                        // before being replaced below.
                        string fileName = Path.GetFileName(fileB);
                        tempArchive.CreateEntryFromFile(fileB, fileName);
                    }
                }
                // 将临时最终压缩文件移动到目标路径
                if (File.Exists(fileB))
                {
                    // The old fileB must be removed first because File.Move will not overwrite an
                    // existing destination.
                    File.Delete(fileB);
                }
                // After this move, fileB holds the combined archive and only the first-pass temp
                // zip remains to delete.
                File.Move(tempFinalZipPath, fileB);
                // 删除临时压缩文件
                File.Delete(tempZipPath);

                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogDebug("压缩过程中出现错误: " + ex.Message);
                // Temp files made before the failure are not removed here; the caller sees only
                // false.
                return false;
            }
        }
        #endregion
    }
}
