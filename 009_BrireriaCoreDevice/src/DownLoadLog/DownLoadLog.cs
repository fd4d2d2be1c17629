/*
 * Fetches one of three kinds of log for a device and saves it as a file in a local folder, driven
 * by a stored task whose JSON content says which kind. The public entry point reads that task and
 * picks one async routine. It then blocks until the routine finishes, and a cancelled token turns
 * the outcome into false. The two device-side routines work in three steps: ask the device for a
 * remote archive path, poll until the device reports that archive is ready, then download it. Each
 * step reports progress and results through the caller's callbacks. The local-log routine zips the
 * files under a local log folder into a temporary archive and rewrites it into a second temporary
 * archive. It then moves or copies that archive into the requested folder, with progress spread
 * over 0–100.
 */
using Config;
using Newtonsoft.Json;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device;
using Brireria.Core.Device.DownLoadLog.PlayLog;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Utils.Models;
using Brireria.Core.TaskCenter;
using System.IO.Compression;
using System.Security.AccessControl;
using brireria.Core.Device.Control.Publish;

namespace Brireria.Core.Device.DownLoadLog
{
    /// <summary>
    /// 日志信息管理
    /// </summary>
    /// <example>
    /// 例子：下载系统日志
    /// 获取日志文件路径;
    /// 压缩该路径的系统日志;
    /// 下载该系统日志
    /// </example>
    public class DownLoadLog
    {
        /// <summary>
        /// 最终将本机压缩包从临时目标移动到业务目录时的进度起点
        /// </summary>
        private const int TransferCopyProgressStart = 90;

        /// <summary>
        /// Static, so every instance of the class shares it; it serializes the fallback
        /// copy-and-zip step across concurrent downloads.
        /// </summary>
        private static readonly object _lockObject = new object();

        #region 日志下载接口实现

        /// <summary>
        /// 下载日志
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <returns></returns>
        public bool DownLoadingLogNew(string taskId, string deviceSn, CancellationTokenSource cancelToken, ProgressCallback progressCallback, RequestCallback requestCallback)
        {
            // The task record is looked up by its id; its TaskContent holds the JSON form of
            // DownloadModel, which also drives which branch runs below.
            var task = NormalSingleton<TaskCenterDB>.Instance.QueryTaskByGuid(taskId);
            if (task != null)
            {
                var downloadmodel = JsonConvert.DeserializeObject<DownloadModel>(task.TaskContent);
                if (downloadmodel != null)
                {
                    if (downloadmodel.DownloadType == DownloadType.SystemLog)
                    {
                        // Each supported branch blocks the calling thread on the async routine
                        // through AwaitWithCancellation, so this method returns only after that
                        // routine ends or throws a cancellation.
                        return AwaitWithCancellation(DownLoadingSystemLogNewAsync(deviceSn, downloadmodel, cancelToken, progressCallback, requestCallback, task), cancelToken.Token);
                    }
                    if (downloadmodel.DownloadType == DownloadType.RunningLog)
                    {
                        return AwaitWithCancellation(DownLoadingRunningLogNewAsync(deviceSn, downloadmodel, cancelToken, progressCallback, requestCallback, task), cancelToken.Token);
                    }
                    if (downloadmodel.DownloadType == DownloadType.ViplexLog)
                    {
                        return AwaitWithCancellation(DownLoadingViplexLogAsync(deviceSn, downloadmodel, cancelToken, progressCallback, requestCallback, task), cancelToken.Token);
                    }
                    if (downloadmodel.DownloadType == DownloadType.ProgramProtocol)
                    {
                        // These two types, and any value not matched above (for example FourGLog
                        // or PlayLog), return false without contacting the device or invoking
                        // requestCallback.
                        NLogHelper.LogWarn("节目协议下载应由ProgramProtocolDownloadExecutor处理");
                        return false;
                    }
                    if (downloadmodel.DownloadType == DownloadType.SelfCheckReport)
                    {
                        NLogHelper.LogWarn("自检报告下载应由SelfCheckReportDownloadExecutor处理");
                        return false;
                    }
                    NLogHelper.LogWarn($"下载日志失败，为支持的日志类型：{downloadmodel.DownloadType}");
                    return false;
                }
                else
                {
                    NLogHelper.LogWarn($"下载日志失败，下载参数为空{taskId}");
                    return false;
                }
            }
            else
            {
                NLogHelper.LogWarn($"下载日志失败，任务已经不存在{taskId}");
                return false;
            }
        }

        /// <summary>
        /// 下载日志
        /// </summary>
        /// <returns></returns>
        private async Task<bool> DownLoadingSystemLogNewAsync(string deviceSn, DownloadModel downloadmodel, CancellationTokenSource cancelToken, ProgressCallback progressCallback, RequestCallback requestCallback, CustomTask customTask = null)
        {
            NLogHelper.LogInfo($"下载系统日志【{deviceSn}】，本地路径：{downloadmodel.FileFolder}");
            var token = cancelToken.Token;
            DeviceModel Device;
            // The device comes back through the out parameter; a null result means no device model
            // is known for this serial number.
            DeviceManager.Instance.QueryDeviceModelsBySn(deviceSn, out Device);
            if (Device == null)
            {
                NLogHelper.LogWarn($"下载系统日志【{deviceSn}】屏幕不存在");
                return false;
            }
            var baseRepository = new DeviceControlRepositories(Device);
            string logPath = string.Empty;
            // 获取系统日志路径
            var tcsPath = new TaskCompletionSource<bool>(token);
            baseRepository.LogRepository.GetSysLogFtpPath((r) =>
            {
                if (r.IsSuccess)
                {
                    // The remote archive path; its file name later becomes the local file name.
                    logPath = r.Data.ZipUrl;
                    NLogHelper.LogInfo($"下载系统日志【{deviceSn}】，获取系统日志路径成功，远端路径：{logPath}");
                    tcsPath.TrySetResult(true);
                }
                else
                {
                    NLogHelper.LogWarn($"下载系统日志【{deviceSn}】，获取系统日志路径失败：{r.Message}");
                    requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                    tcsPath.TrySetResult(false);
                }
            });
            var pathResult = await tcsPath.Task;

            // A failed request and a successful one with a blank path both end here; only the
            // failed request has already sent its code to requestCallback.
            if (!pathResult || string.IsNullOrWhiteSpace(logPath))
            {
                NLogHelper.LogWarn($"下载系统日志【{deviceSn}】获取系统日志路径为空返回");
                return false;
            }
            // Writes the derived file name back into the stored task content so the task record
            // names the file that will land in FileFolder.
            if (customTask != null)
            {
                var name = Path.GetFileName(logPath);
                downloadmodel.FileName = name;
                var json = JsonConvert.SerializeObject(downloadmodel);
                new TaskCenterDB().ModifyTaskContentByID(customTask.TaskId, json);
            }
            // 下载3
            int DownLoadingSysPercent = 0;
            bool Complated = false;
            //记录上报次数，最大次数1
            var progressReportCount = new Dictionary<int, int>();

            // Polls the device until it says the archive is built. Each round waits for one check
            // callback before deciding whether to sleep and poll again.
            while (!Complated && !token.IsCancellationRequested)
            {
                var tcsCheck = new TaskCompletionSource<bool>(token);
                baseRepository.LogRepository.CheckSysLogZip((r) =>
                {
                    if (r.IsSuccess && r.Data != null)
                    {
                        Complated = r.Data.Result;
                        // The device gives no real compression percentage, so a random step is
                        // added only while the sum stays below 100. For example, at 95 a step of 7
                        // is skipped and the value stays 95; 100 is reported only once the device
                        // says done.
                        int rand = NumberHelper.GenerateSecureRandomNumber(1, 10);
                        if (DownLoadingSysPercent + rand < 100)
                        {
                            DownLoadingSysPercent += rand;
                        }
                        NLogHelper.LogInfo($"下载系统日志【{deviceSn}】压缩状态：{r.Data.Result}；压缩进度{DownLoadingSysPercent}");
                        progressCallback?.Invoke(CustomTaskStatus.Running, DownLoadingSysPercent);
                        tcsCheck.TrySetResult(true);
                    }
                    else if (token.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn($"下载系统日志【{deviceSn}】压缩中操作被取消");
                        tcsCheck.TrySetResult(false);
                    }
                    else
                    {
                        NLogHelper.LogWarn($"下载系统日志【{deviceSn}】压缩状态：失败 {r.Message}");
                        requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                        tcsCheck.TrySetResult(false);
                    }
                });
                // A failed check ends the whole download with false. A check that fails because of
                // cancellation only leaves the loop, so the cancellation check after the loop
                // returns false.
                if (!await tcsCheck.Task)
                {
                    if (!token.IsCancellationRequested)
                    {
                        return false;
                    }
                    break;
                }

                if (!Complated && !token.IsCancellationRequested)
                {
                    // Task.Delay with the token throws OperationCanceledException when cancelled
                    // mid-wait; AwaitWithCancellation catches that and returns false.
                    await Task.Delay(2000, token); // 2秒轮询，避免阻塞HTTP线程
                }
                else if (Complated)
                {
                    // The device reported the archive ready, so the Running phase is closed at 100
                    // before the Transfer phase starts from its own percentages.
                    DownLoadingSysPercent = 100;
                    NLogHelper.LogInfo($"下载系统日志【{deviceSn}】压缩状态：{Complated}；压缩进度{DownLoadingSysPercent}");
                    progressCallback?.Invoke(CustomTaskStatus.Running, DownLoadingSysPercent);
                }
            }
            if (token.IsCancellationRequested)
            {
                NLogHelper.LogWarn($"下载系统日志【{deviceSn}】压缩中操作被取消");
                return false;
            }
            // 下载4
            var localSysLogPath = Path.Combine(downloadmodel.FileFolder, Path.GetFileName(logPath));
            var tcsDownload = new TaskCompletionSource<bool>(token);
            // DownloadLog takes a completion callback, a progress callback receiving bytes done
            // and total, and the token; the completion callback alone settles the awaited task.
            baseRepository.LogRepository.DownloadLog(localSysLogPath, logPath, (r) =>
            {
                if (token.IsCancellationRequested)
                {
                    NLogHelper.LogWarn($"下载系统日志【{deviceSn}】传输中操作被取消");
                    tcsDownload.TrySetResult(false);
                }
                else if (r.IsSuccess)
                {
                    DownLoadingSysPercent = 100;
                    NLogHelper.LogInfo($"下载系统日志【{deviceSn}】下载成功：{r.Message}");
                    requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                    tcsDownload.TrySetResult(true);
                }
                else
                {
                    if (token.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn($"下载系统日志【{deviceSn}】传输中操作被取消");
                        tcsDownload.TrySetResult(false);
                    }
                    else
                    {
                        NLogHelper.LogWarn($"下载系统日志【{deviceSn}】下载失败：{r.Message}");
                        requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                        tcsDownload.TrySetResult(false);
                    }
                }
            }, (percent, total) =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Converts bytes to a whole percentage, e.g. 512 of 2048 gives 25; the cast
                // truncates, so many callbacks map to the same value.
                var p = (int)((percent / (double)total) * 100);

                #region 限制同一累计进度上报次数
                // Repeated percentages are dropped here, so the caller sees each Transfer value at
                // most once with the default limit of 1.
                if (CanReportProgress(p, progressReportCount))
                #endregion
                {
                    NLogHelper.LogInfo($"下载系统日志【{deviceSn}】下载进度 ：{p}");
                    progressCallback?.Invoke(CustomTaskStatus.Transfer, p);
                }




            },
            token);
            var sysResult = await tcsDownload.Task;
            // Cancellation observed after the transfer overrides a successful result, so a
            // cancelled task never reports true.
            if (token.IsCancellationRequested)
            {
                NLogHelper.LogWarn($"下载系统日志【{deviceSn}】传输中操作被取消");
                return false;
            }
            else
            {
                return sysResult;
            }
        }

        /// <summary>
        /// 下载日志
        /// </summary>
        /// <returns></returns>
        private async Task<bool> DownLoadingRunningLogNewAsync(string deviceSn, DownloadModel downloadmodel, CancellationTokenSource cancelToken, ProgressCallback progressCallback, RequestCallback requestCallback, CustomTask customTask = null)
        {
            // Same three-step flow as the system log routine but using the running-log path and
            // check calls; compression state is logged at Debug level, and a failed check adds its
            // own warning before returning false.
            NLogHelper.LogInfo($"下载运行日志【{deviceSn}】，本地路径：{downloadmodel.FileFolder}");
            var token = cancelToken.Token;
            DeviceModel Device;
            DeviceManager.Instance.QueryDeviceModelsBySn(deviceSn, out Device);
            if (Device == null)
            {
                NLogHelper.LogWarn($"下载运行日志【{deviceSn}】屏幕不存在");
                return false;
            }
            var baseRepository = new DeviceControlRepositories(Device);

            string logPath = string.Empty;
            // 下载1
            var tcsPath = new TaskCompletionSource<bool>(token);
            // Success stores the remote archive path and completes the task with true; failure
            // forwards the device's code and message to requestCallback first.
            baseRepository.LogRepository.GetRunningLogFtpPath((r) =>
            {
                if (r.IsSuccess)
                {
                    logPath = r.Data.ZipUrl;
                    NLogHelper.LogInfo($"下载运行日志【{deviceSn}】，获取系统日志路径成功，远端路径：{logPath}");
                    tcsPath.TrySetResult(true);
                }
                else
                {
                    NLogHelper.LogWarn($"下载运行日志【{deviceSn}】，获取系统日志路径失败：{r.Message}");
                    requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                    tcsPath.TrySetResult(false);
                }
            });
            var pathResult = await tcsPath.Task;
            if (!pathResult || string.IsNullOrWhiteSpace(logPath))
            {
                NLogHelper.LogWarn($"下载运行日志【{deviceSn}】获取系统日志路径为空返回");
                return false;
            }
            if (customTask != null)
            {
                var name = Path.GetFileName(logPath);
                downloadmodel.FileName = name;
                var json = JsonConvert.SerializeObject(downloadmodel);
                new TaskCenterDB().ModifyTaskContentByID(customTask.TaskId, json);
            }
            // 下载3
            int DownLoadingSysPercent = 0;
            bool Complated = false;
            //记录上报次数，最大次数1
            var progressReportCount = new Dictionary<int, int>();

            while (!Complated && !token.IsCancellationRequested)
            {
                var tcsCheck = new TaskCompletionSource<bool>(token);
                // Completion flag and fake percentage are updated here exactly as in the system
                // log polling loop.
                baseRepository.LogRepository.CheckRunningLogZip((r) =>
                {
                    if (r.IsSuccess && r.Data != null)
                    {
                        Complated = r.Data.Result;
                        int rand = NumberHelper.GenerateSecureRandomNumber(1, 10);
                        if (DownLoadingSysPercent + rand < 100)
                        {
                            DownLoadingSysPercent += rand;
                        }
                        NLogHelper.LogDebug($"下载运行日志【{deviceSn}】压缩状态：{r.Data.Result}；压缩进度{DownLoadingSysPercent}");
                        progressCallback?.Invoke(CustomTaskStatus.Running, DownLoadingSysPercent);
                        tcsCheck.TrySetResult(true);
                    }
                    else if (token.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn($"下载运行日志【{deviceSn}】压缩中操作被取消");
                        tcsCheck.TrySetResult(false);
                    }
                    else
                    {
                        NLogHelper.LogWarn($"下载运行日志【{deviceSn}】压缩状态：失败 {r.Message}");
                        requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                        tcsCheck.TrySetResult(false);
                    }
                });
                if (!await tcsCheck.Task)
                {
                    if (!token.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn($"下载运行日志【{deviceSn}】压缩失败");
                        return false;
                    }
                    break;
                }

                if (!Complated && !token.IsCancellationRequested)
                {
                    await Task.Delay(2000, token); // 2秒轮询，避免阻塞HTTP线程
                }
                else if (Complated)
                {
                    DownLoadingSysPercent = 100;
                    NLogHelper.LogInfo($"下载运行日志【{deviceSn}】压缩状态：{Complated}；压缩进度{DownLoadingSysPercent}");
                    progressCallback?.Invoke(CustomTaskStatus.Running, DownLoadingSysPercent);
                }
            }
            if (token.IsCancellationRequested)
            {
                NLogHelper.LogWarn($"下载运行日志【{deviceSn}】压缩中操作被取消");
                return false;
            }
            // 下载4

            var localSysLogPath = Path.Combine(downloadmodel.FileFolder, Path.GetFileName(logPath));
            var tcsDownload = new TaskCompletionSource<bool>(token);
            // Result handling matches the system log download: only a successful, uncancelled
            // completion yields true and sends the device's success code to requestCallback.
            baseRepository.LogRepository.DownloadLog(localSysLogPath, logPath, (r) =>
            {
                if (token.IsCancellationRequested)
                {
                    NLogHelper.LogWarn($"下载运行日志【{deviceSn}】传输中操作被取消");
                    tcsDownload.TrySetResult(false);
                }
                else if (r.IsSuccess)
                {
                    DownLoadingSysPercent = 100;
                    NLogHelper.LogInfo($"下载运行日志【{deviceSn}】下载成功：{r.Message}");
                    requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                    tcsDownload.TrySetResult(true);
                }
                else
                {
                    if (token.IsCancellationRequested)
                    {
                        NLogHelper.LogWarn($"下载运行日志【{deviceSn}】传输中操作被取消");
                        tcsDownload.TrySetResult(false);
                    }
                    else
                    {
                        NLogHelper.LogWarn($"下载运行日志【{deviceSn}】下载失败：{r.Message}");
                        requestCallback?.Invoke(ResultData<string>.Create(r.Code, r.Message));
                        tcsDownload.TrySetResult(false);
                    }
                }
            }, (percent, total) =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                var p = (int)((percent / (double)total) * 100);

                #region 限制同一累计进度上报次数
                if (CanReportProgress(p, progressReportCount))
                #endregion
                {
                    NLogHelper.LogInfo($"下载运行日志【{deviceSn}】下载进度 ：{p}");
                    progressCallback?.Invoke(CustomTaskStatus.Transfer, p);
                }
            },
            token);
            var runResult = await tcsDownload.Task;
            if (token.IsCancellationRequested)
            {
                NLogHelper.LogWarn($"下载运行日志【{deviceSn}】传输中操作被取消");
                return false;
            }
            else
            {
                return runResult;
            }
        }

        /// <summary>
        /// 下载上位机日志（流式处理，内存占用不随日志大小增长）
        /// 逐文件流式复制各文件到临时 ZIP，再流式追加系统日志 ZIP，最后将临时文件移入业务目录
        /// </summary>
        private async Task<bool> DownLoadingViplexLogAsync(string deviceSn, DownloadModel downloadmodel, CancellationTokenSource cancelToken, ProgressCallback progressCallback, RequestCallback requestCallback, CustomTask? customTask = null)
        {
            // Works only on the local machine; deviceSn is used just in log text. The final
            // archive name comes from the task time or, without a task, the current time, as a
            // 14-digit stamp.
            NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，本地路径：{downloadmodel.FileFolder}");
            var token = cancelToken.Token;
            var sourceFolder = CommonFolderHelper.LogFilesFolder;
            var zipName = $"{CommonAppConfig.DefaultAppDataFolderName}_{customTask?.TaskTime.ToString("yyyyMMddHHmmss") ?? DateTime.Now.ToString("yyyyMMddHHmmss")}.zip";
            var zipPath = Path.Combine(downloadmodel.FileFolder, zipName);
            try
            {
                // First temporary archive, in the system temp folder under a random name; it holds
                // a raw copy of every log file.
                string logPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，临时文件目录：{logPath}");
                if (File.Exists(logPath))
                {
                    File.Delete(logPath);
                }
                NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，复制文件，临时文件路径：{logPath}");

                // Paths of the "_copy" files made by the fallback path; they are deleted only
                // after the first archive is closed.
                var createdZipFiles = new List<string>();
                if (Directory.Exists(sourceFolder))
                {
                    // All files in every subfolder. An empty folder gives zero files, the loop
                    // never runs and no division by zero happens.
                    var files = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories);
                    var totalFiles = files.Length;
                    var completedFiles = 0;

                    // 边连接边写入流式追加到 logPath（后台复制日志文件/ 压缩文件）
                    using (var tempArchive = ZipFile.Open(logPath, ZipArchiveMode.Create))
                    {
                        foreach (var file in files)
                        {
                            if (token.IsCancellationRequested)
                            {
                                NLogHelper.LogWarn($"下载上位机日志【{deviceSn}】压缩中操作被取消");
                                return false;
                            }
                            // Entry names are taken relative to the parent of the log folder, so
                            // they keep the folder's own name. For example, Parent\Logs\a.log
                            // becomes entry Logs\a.log.
                            var basePath = Directory.GetParent(sourceFolder)?.FullName ?? sourceFolder;
                            try
                            {
                                var relativePath = Path.GetRelativePath(basePath, file);
                                NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，复制文件， {file}到临时压缩文件{relativePath}");
                                // Throws if the file cannot be read, for example while another
                                // process holds it; the catch below then retries through a copy.
                                tempArchive.CreateEntryFromFile(file, relativePath);

                                // 让系统线程有机会释放文件句柄（ avast防止未完全释放导致的文件占用问题）
                                await Task.Delay(5);

                                completedFiles++;
                                // Counts files rather than bytes, e.g. the 3rd of 4 files reports
                                // 75.
                                var percent = (int)((double)completedFiles / totalFiles * 100);
                                NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，压缩进度: {percent}%");
                                progressCallback?.Invoke(CustomTaskStatus.Running, percent);
                            }
                            catch (Exception)
                            {
                                // 当 file 正处于被 avast 扫描/ 避免状态时，需要系统进行扫描后再写入，等待下次写入入
                                NLogHelper.LogWarn($"下载上位机日志,复制文件异常重试，{file}压缩过程中出现错误: ");
                                // Copies the file beside itself and zips the copy instead. If that
                                // also fails, null comes back, the file is left out of the
                                // archive, and it still counts toward progress.
                                var createdZipFile = CopyFileAndZip(file, basePath, tempArchive);
                                if(!string.IsNullOrEmpty(createdZipFile))
                                {
                                    createdZipFiles.Add(createdZipFile);
                                }
                                
                                // 让系统线程有机会释放文件句柄（ avast防止未完全释放导致的文件占用问题）
                                await Task.Delay(5);

                                completedFiles++;
                                var percent = (int)((double)completedFiles / totalFiles * 100);
                                NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，复制文件异常重试，进度: {percent}%");
                                progressCallback?.Invoke(CustomTaskStatus.Running, percent);
                            }
                        }
                    }
                    NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，复制文件，完成{logPath}，文件大小: {new FileInfo(logPath).Length / 1024 / 1024:F2}MB");
                    // Runs after the first archive is disposed, so no entry is still reading from
                    // these copies.
                    if(createdZipFiles.Count > 0)
                    {
                        foreach(var createdZipFile in createdZipFiles)
                        {
                            FileHelper.TryDeleteFile(createdZipFile);
                        }
                    }
                }
                else
                {
                    NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，日志文件路径不存在 {sourceFolder}");
                    // A missing log folder fails without invoking requestCallback.
                    return false;
                }

                // Second temporary archive: every entry of the first is streamed across one by
                // one, so memory use does not grow with log size.
                var tempZipPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                if (File.Exists(tempZipPath))
                {
                    File.Delete(tempZipPath);
                }
                NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，压缩文件，到：{tempZipPath}");
                using (var tempFileArchive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
                {
                    using var sourceStream = File.OpenRead(logPath);
                    using var sourceArchive = new ZipArchive(sourceStream, ZipArchiveMode.Read);

                    // 假设总条目数
                    var totalEntries = sourceArchive.Entries.Count;
                    var processedEntries = 0;

                    foreach (var entry in sourceArchive.Entries)
                    {
                        if (token.IsCancellationRequested)
                        {
                            NLogHelper.LogWarn($"下载上位机日志【{deviceSn}】传输中操作被取消");
                            return false;
                        }
                        using (var stream = entry.Open())
                        using (var destStream = tempFileArchive.CreateEntry(entry.FullName).Open())
                        {
                            stream.CopyTo(destStream);
                        }

                        // 让系统线程有机会释放文件句柄（ avast防止未完全释放导致的文件占用问题）
                        await Task.Delay(5);


                        processedEntries++;
                        // This phase fills 0 to 90, e.g. 5 of 10 entries gives 45; the remaining
                        // 10 points belong to the final move.
                        var percent = totalEntries <= 0 ? TransferCopyProgressStart : (int)((double)processedEntries / totalEntries * TransferCopyProgressStart);
                        NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，压缩文件，进度: {percent}%");
                        progressCallback?.Invoke(CustomTaskStatus.Transfer, percent);
                    }

                    // A file already at the target path is not lost: it is nested inside the new
                    // archive as one entry, then deleted below so the new archive can take its
                    // place.
                    if (File.Exists(zipPath))
                    {
                        var zipEntryName = Path.GetFileName(zipPath);
                        tempFileArchive.CreateEntryFromFile(zipPath, zipEntryName);
                        NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，压缩文件，文件 {zipEntryName} 到最终压缩文件");
                    }
                }

                // 删除原始压缩包
                if (File.Exists(zipPath))
                {
                    // The target must be gone before the move, because File.Move without an
                    // overwrite flag throws IOException when the destination exists.
                    File.Delete(zipPath);
                    NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，已删除原始文件 {zipPath}");
                }
                progressCallback?.Invoke(CustomTaskStatus.Transfer, TransferCopyProgressStart);
                // Maps the move's 0–100 onto 90–100, e.g. a move at 50 reports 90 + 50 * 10 / 100
                // = 95.
                await MoveOrCopyWithProgressAsync(tempZipPath, zipPath, token, percent =>
                {
                    var progress = TransferCopyProgressStart + (percent * (100 - TransferCopyProgressStart) / 100);
                    NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，保存到目标目录进度: {progress}%");
                    progressCallback?.Invoke(CustomTaskStatus.Transfer, progress);
                });
                NLogHelper.LogInfo($"下载上位机日志【{deviceSn}】，已将临时最终压缩文件保存为 {zipPath}");
                // 删除临时文件
                File.Delete(logPath);
                NLogHelper.LogDebug($"下载上位机日志【{deviceSn}】，已删除临时压缩文件 {logPath}");
                // Success is reported with code 0 and an empty message.
                requestCallback?.Invoke(ResultData<string>.Create(0, ""));
                return true;
            }
            catch (OperationCanceledException)
            {
                NLogHelper.LogWarn($"下载上位机日志【{deviceSn}】保存到目标目录时操作被取消");
                return false;
            }
            catch (IOException ex)
            {
                // Local file failures are reported as -1005.
                NLogHelper.LogError($"下载上位机日志【{deviceSn}】，本地文件操作失败: {ex.Message}", ex);
                requestCallback?.Invoke(ResultData<string>.Create(-1005, ex.Message));
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                NLogHelper.LogError($"下载上位机日志【{deviceSn}】，无写入权限: {ex.Message}", ex);
                requestCallback?.Invoke(ResultData<string>.Create(-1005, ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"下载上位机日志【{deviceSn}】，压缩过程中出现错误: {ex.Message}", ex);
                // Any other exception is classified through its whole inner chain: a local write
                // problem is reported as -1005, anything else as -1.
                var resultCode = IsLocalWriteError(ex) ? -1005 : -1;
                requestCallback?.Invoke(ResultData<string>.Create(resultCode, null, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Walks the exception and each inner exception. It returns true at the first one that is
        /// an UnauthorizedAccessException or an IO or system exception carrying one of two HResult
        /// values. A message with any listed English or Chinese keyword also counts.
        /// </summary>
        private static bool IsLocalWriteError(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is UnauthorizedAccessException)
                {
                    return true;
                }

                if (current is IOException || current is SystemException)
                {
                    if (current.HResult == unchecked((int)0x80070070) ||
                        current.HResult == unchecked((int)0x80070005))
                    {
                        return true;
                    }
                }

                // Lowercasing lets the English keywords match any casing; the Chinese keywords are
                // unaffected, and a null message becomes empty and matches nothing.
                var message = current.Message?.ToLowerInvariant() ?? string.Empty;
                if (message.Contains("disk full") ||
                    (message.Contains("磁盘") && message.Contains("满")) ||
                    message.Contains("insufficient storage") ||
                    (message.Contains("空间") && message.Contains("不足")) ||
                    (message.Contains("存储") && message.Contains("不足")) ||
                    message.Contains("access denied") ||
                    (message.Contains("权限") && message.Contains("不足")) ||
                    message.Contains("denied"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On the same drive root the file is renamed, with a single 100 reported. Across roots it
        /// is streamed in 1 MiB blocks, reporting each new percentage, then the source is deleted.
        /// Cancellation or a failure during the copy deletes the partial destination before the
        /// exception propagates.
        /// </summary>
        private static async Task MoveOrCopyWithProgressAsync(string sourcePath, string destinationPath, CancellationToken token, Action<int> onProgress)
        {
            token.ThrowIfCancellationRequested();
            var sourceRoot = Path.GetPathRoot(Path.GetFullPath(sourcePath)) ?? string.Empty;
            var destinationRoot = Path.GetPathRoot(Path.GetFullPath(destinationPath)) ?? string.Empty;
            // The roots are compared ignoring case, so "C:\" and "c:\" count as the same drive and
            // take the rename path.
            if (string.Equals(sourceRoot, destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(sourcePath, destinationPath);
                onProgress?.Invoke(100);
                return;
            }

            // Percent is bytes copied over total, e.g. 3 MiB of 4 MiB gives 75; multiplying before
            // dividing keeps small progress from truncating to 0.
            var totalBytes = new FileInfo(sourcePath).Length;
            long copiedBytes = 0;
            var lastPercent = -1;
            var copyCompleted = false;
            try
            {
                using (var source = new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1024 * 1024,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous))
                using (var dest = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1024 * 1024,
                    options: FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    var buffer = new byte[1024 * 1024];
                    int bytesRead;
                    while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await dest.WriteAsync(buffer, 0, bytesRead, token);
                        copiedBytes += bytesRead;
                        var percent = totalBytes <= 0 ? 100 : (int)((copiedBytes * 100) / totalBytes);
                        // Only changed values are forwarded, so a large file reports each
                        // percentage at most once.
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            onProgress?.Invoke(percent);
                        }
                    }
                }
                // Set after both streams are disposed and flushed; if deleting the source then
                // fails, the finished destination is kept.
                copyCompleted = true;
                File.Delete(sourcePath);
                onProgress?.Invoke(100);
            }
            finally
            {
                if (!copyCompleted)
                {
                    FileHelper.TryDeleteFile(destinationPath);
                }
            }
        }

        /// <summary>
        /// Builds a sibling name, e.g. "a.txt" becomes "a_copy.txt" and "trace" becomes
        /// "trace_copy.log". It removes any old copy, copies with overwrite and adds the copy under
        /// the path relative to basePath. It returns the copy's path, or null if the copy or
        /// zipping fails.
        /// </summary>
        private static string? CopyFileAndZip(string file, string basePath, ZipArchive tempArchive)
        {
            lock (_lockObject)
            {
                try
                {
                    string ext = Path.GetExtension(file);
                    if (string.IsNullOrEmpty(ext)){
                        ext = ".log";
                    }
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    string? directory = Path.GetDirectoryName(file);
                    string newpath = "";
                    // A bare file name has no directory part, so "_copy.log" is appended to the
                    // whole name instead.
                    if (string.IsNullOrEmpty(directory))
                    {
                        newpath = $"{file}_copy.log";
                    }
                    else
                    {
                        newpath = Path.Combine(directory, $"{baseName}_copy{ext}");
                    }
                    FileHelper.TryDeleteFile(newpath);
                    if (FileHelper.Copy(file, newpath, true)){
                        var entryName = Path.GetRelativePath(basePath, newpath);
                        ZipFileExtensions.CreateEntryFromFile(tempArchive, newpath, entryName);
                        return newpath;
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"{file} 压缩过程中出现错误: Copy 文件压缩失败", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// 等待下载任务完成，使 CancellationToken 能取消进度轮询；取消无需等待传输完全结束。
        /// </summary>
        private static bool AwaitWithCancellation(Task<bool> downloadTask, CancellationToken token)
        {
            // GetResult blocks the current thread and rethrows the routine's own exception.
            // Cancellation types map to false, and any other exception propagates to the caller.
            try
            {
                var result = downloadTask.GetAwaiter().GetResult();
                // A cancellation seen after the routine finished wins over its result, even a true
                // one.
                if (token.IsCancellationRequested)
                {
                    return false;
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (AggregateException ex) when (IsCancellationAggregate(ex))
            {
                return false;
            }
        }

        private static bool IsCancellationAggregate(AggregateException ex)
        {
            // True only when every flattened inner exception is a cancellation; a mixed aggregate
            // is rethrown by the filter above.
            return ex.Flatten().InnerExceptions.All(e => e is OperationCanceledException);
        }

        /// <summary>
        /// 限制同一累计进度上报次数
        /// </summary>
        /// <param name="currentProgress">当前进度</param>
        /// <param name="progressReportCount">进度上报计数器</param>
        /// <param name="sameProgressReportMaxCount">相同进度最大上报次数</param>
        /// <returns>是否可以上报</returns>
        private bool CanReportProgress(int currentProgress, Dictionary<int, int> progressReportCount, int sameProgressReportMaxCount = 1)
        {
            // The first sighting of a value records a count of 1 and allows the report. Later
            // sightings are allowed until the count reaches the limit. With the default of 1, the
            // sequence 10, 10, 11 gives true, false, true.
            if (!progressReportCount.ContainsKey(currentProgress))
            {
                progressReportCount[currentProgress] = 1;
                NLogHelper.LogDebug($"任务进度【{currentProgress}】进度次数【{progressReportCount[currentProgress]}】");
                return true;
            }
            else
            {
                if (progressReportCount[currentProgress] < sameProgressReportMaxCount)
                {
                    progressReportCount[currentProgress]++;
                    NLogHelper.LogDebug($"任务进度【{currentProgress}】进度次数【{progressReportCount[currentProgress]}】");
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The JSON shape stored in a task's content. Only DownloadType, FileFolder and FileName
        /// are read or written by the code here.
        /// </summary>
        public class DownloadModel
        {
            public DownloadType DownloadType { get; set; }
            public string FileFolder { get; set; }

            public string? FileName { get; set; }

            public string? Identifier { get; set; }
            public int? Duration { get; set; }
            public bool RecordingAlreadyStarted { get; set; }
            public string? RecordingStartedAt { get; set; }
            public DateTime? PlayLogStartDate { get; set; }
            public DateTime? PlayLogEndDate { get; set; }
            public PlayLogExportFormat PlayLogExportFormat { get; set; }
            public List<string>? PlayLogDates { get; set; }

            public string? PlayLogBaseUrl { get; set; }
        }

        /// <summary>
        /// Each Chinese-named member aliases an English one with the same value, so both names
        /// compare equal and deserialize from the same number; FourGLog has no alias.
        /// </summary>
        public enum DownloadType
        {
            SystemLog = 0,
            应用日志 = SystemLog,
            RunningLog = 1,
            Ilo日志 = RunningLog,
            ViplexLog = 2,
            上位机日志 = ViplexLog,
            ProgramProtocol = 3,
            节目协议 = ProgramProtocol,
            SelfCheckReport = 4,
            自检报告 = SelfCheckReport,
            FourGLog = 5,
            PlayLog = 6,
            播放日志 = PlayLog,
        }

    }
}
