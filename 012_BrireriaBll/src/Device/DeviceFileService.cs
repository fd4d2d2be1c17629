/*
 * Holds one FTP session to a device picked by serial number, keeping an FtpManager bound to that
 * serial, IP and port and replacing it whenever any of them changes. TryBegin binds if needed,
 * marks the service busy and snapshots the selection version; End clears the busy flag, and
 * HasSelectionChanged tells whether SelectDevice switched devices in between. Every public
 * listing, upload, download and delete operation runs through RunQueuedAsync on the injected
 * scheduler and uses the manager that only TryBegin creates. Listings arrive as Unix-style LIST
 * text and are parsed into entries, directories first; download and delete walk into
 * subdirectories by listing them in turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Network;
using Brireria.Base.Network.Ftp;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.Device
{
    public sealed class DeviceFileService : IDeviceFileService
    {
        private FtpManager? _ftpManager;
        private string? _ftpBoundSn;
        private string? _ftpBoundIp;
        private string? _selectedSn;
        private int _ftpBoundPort;
        private bool _ftpBusy;
        /// <summary>
        /// Bumped by SelectDevice on each change of serial; TryBegin copies it into
        /// _ftpOperationVersion so the two differ exactly when the selection moved after the
        /// operation began.
        /// </summary>
        private int _ftpSelectionVersion;
        private int _ftpOperationVersion;
        /// <summary>
        /// Volatile because CancelDownload writes it from the caller's thread while DownloadFiles
        /// reads it on the scheduler.
        /// </summary>
        private volatile bool _cancelDownload;
        private readonly Func<Func<Task>, Task> _schedule;

        /// <summary>
        /// Listing result code compared against when listing subdirectories; anything else counts
        /// as failure.
        /// </summary>
        private const int SUCCESS = 0;
        /// <summary>
        /// Code passed as the first argument of the progress callback when a download stops because
        /// of CancelDownload.
        /// </summary>
        private const int CANCEL = -1000;

        /// <summary>
        /// Default scheduling wraps each work item in a delegate that awaits it and yields true,
        /// queued on the shared background queue at normal priority.
        /// </summary>
        public DeviceFileService() : this(work => BackgroundTaskQueue.Instance.RunAsync(async _ =>
        {
            await work().ConfigureAwait(false);
            return true;
        }, TaskPriority.Normal))
        {
        }

        /// <summary>
        /// The scheduler must run the given function and return a task that completes or faults
        /// with it; RunQueuedAsync waits on that task to collect the result.
        /// </summary>
        public DeviceFileService(Func<Func<Task>, Task> schedule)
        {
            _schedule = schedule;
        }

        /// <summary>
        /// Only the currently bound manager is closed here; managers replaced in TryBegin are
        /// closed there.
        /// </summary>
        ~DeviceFileService()
        {
            _ftpManager?.CloseCurl();
        }

        public bool IsBusy => _ftpBusy;
        public string? BoundSn => _ftpBoundSn;
        /// <summary>
        /// Before any bind the IP is null and the port 0, so this yields ":0".
        /// </summary>
        public string Endpoint => $"{_ftpBoundIp}:{_ftpBoundPort}";
        public bool HasSelectionChanged => _ftpOperationVersion != _ftpSelectionVersion;

        /// <summary>
        /// Re-selecting the same serial leaves the version unchanged, so an operation in progress
        /// is not marked stale.
        /// </summary>
        public void SelectDevice(string sn)
        {
            if (_selectedSn != sn)
                _ftpSelectionVersion++;
            _selectedSn = sn;
        }

        /// <summary>
        /// A null serial never needs a rebind; otherwise a missing manager or any difference in
        /// serial, IP or port does.
        /// </summary>
        public bool NeedsRebind(string sn, string ip, int port) =>
            sn != null && (_ftpManager == null || _ftpBoundSn != sn || _ftpBoundIp != ip || _ftpBoundPort != port);

        public bool IsCurrent(string sn, string ip, int port) => sn != null && !HasSelectionChanged && !NeedsRebind(sn, ip, port);

        /// <summary>
        /// Returns false when busy, when a rebind is needed but the password or IP is blank, or
        /// when InitCurl on the new manager fails; in those cases no field changes.
        /// </summary>
        public bool TryBegin(string sn, string ip, int port, string password)
        {
            if (_ftpBusy)
                return false;
            if (NeedsRebind(sn, ip, port))
            {
                if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(ip))
                    return false;

                var fresh = new FtpManager(ip, port, "admin", password);
                if (!fresh.InitCurl())
                    return false;
                fresh.ConnectCurl(20, 6000);

                // The field is switched to the new manager before the old one is closed, and the
                // close is passed to TaskAsyncHelper.RunAsync instead of running inline.
                var previous = _ftpManager;
                _ftpManager = fresh;
                _ftpBoundSn = sn;
                _ftpBoundIp = ip;
                _ftpBoundPort = port;
                if (previous != null)
                    TaskAsyncHelper.RunAsync(previous.CloseCurl, null, null);
            }
            // Clearing the flag here keeps a cancel from an earlier download from stopping this
            // one before its first file.
            _cancelDownload = false;
            _ftpOperationVersion = _ftpSelectionVersion;
            _ftpBusy = true;
            return true;
        }

        /// <summary>
        /// Must follow each successful TryBegin; until then every TryBegin returns false.
        /// </summary>
        public void End() => _ftpBusy = false;
        public void CancelUpload() => _ftpManager?.CancelUpload();

        /// <summary>
        /// The flag is set first so DownloadFiles also stops between files, where no transfer is
        /// active for CancelDownload on the manager to interrupt.
        /// </summary>
        public void CancelDownload()
        {
            _cancelDownload = true;
            _ftpManager?.CancelDownload();
        }

        public Task<(int Code, List<DeviceFileEntry> Entries)> ListDirectoryAsync(string path) =>
            RunQueuedAsync(async () =>
            {
                // The raw text is parsed even when the code reports failure; unparseable lines
                // simply yield no entries.
                var (code, raw) = await _ftpManager!.GetFtpDirectoryListAsync(path).ConfigureAwait(false);
                return (code, GetFileInfoItems(raw, path));
            });

        public Task<bool> UploadAsync(string localPath, string remotePath, Action<int, int, string?>? progress) =>
            RunQueuedAsync(() => Task.FromResult(UpdateFile(localPath, remotePath, progress)));

        public Task<bool> DownloadAsync(string localPath, List<DeviceFileEntry> files, int rootLength, Action<int, int, string?>? progress) =>
            RunQueuedAsync(() => Task.FromResult(DownloadFiles(localPath, files, rootLength, progress)));

        public Task<bool> DeleteAsync(List<DeviceFileEntry> files) =>
            RunQueuedAsync(async () =>
            {
                // An empty selection returns false without contacting the device.
                var success = files.Count > 0;
                if (success)
                    success = await DeleteMultiFile(files, _ftpManager!).ConfigureAwait(false);
                return success;
            });

        /// <summary>
        /// Flattens the selection into a list of files and creates a local directory for each
        /// remote directory met, named from its path minus the first rootLength characters under
        /// localPath. Example: rootLength 5 with "/pub/logs/" creates "logs/" under localPath.
        /// Directories that would resolve outside localPath are not created, and a failed listing
        /// surfaces as an IOException.
        /// </summary>
        public Task<List<DeviceFileEntry>> GetDownloadFilesAsync(List<DeviceFileEntry> entries, string localPath, int rootLength) =>
            RunQueuedAsync(async () =>
            {
                var files = new List<DeviceFileEntry>();
                await GetDownloadFilePaths(files, entries, path =>
                {
                    var directory = GetLocalPathWithin(localPath, path[rootLength..]);
                    if (directory != null)
                        Directory.CreateDirectory(directory);
                }).ConfigureAwait(false);
                return files;
            });

        /// <summary>
        /// state is 0 before the work starts, 1 once it started and 2 once the caller gave up. If
        /// scheduling throws before the work runs, the swap to 2 makes the work throw
        /// OperationCanceledException instead of running later; if the work already started, the
        /// caller waits on exited so the FTP operation has finished before the exception is
        /// rethrown.
        /// </summary>
        private async Task<T> RunQueuedAsync<T>(Func<Task<T>> operation)
        {
            var result = default(T);
            var state = 0;
            // Continuations run asynchronously so that setting the result inside the work's
            // finally does not run the waiting catch block inline on the work's thread.
            var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                await _schedule(async () =>
                {
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                        throw new OperationCanceledException();
                    try
                    {
                        result = await operation().ConfigureAwait(false);
                    }
                    finally
                    {
                        exited.TrySetResult();
                    }
                }).ConfigureAwait(false);
            }
            catch
            {
                if (Interlocked.CompareExchange(ref state, 2, 0) != 0)
                    await exited.Task.ConfigureAwait(false);
                throw;
            }
            return result!;
        }

        /// <summary>
        /// Reports progress only when the percentage rises by more than one point over the last
        /// report: 1.5% is reported as 1, and the next report then needs more than 2%. The total
        /// comes from the local file size, not from the callback's total.
        /// </summary>
        private bool UpdateFile(string selectedPath, string remotePath, Action<int, int, string?>? updateProgress)
        {
            if (_ftpManager == null)
                return false;

            var progress = 0;
            var totalSize = FileManager.GetFileSizeByFilePath(selectedPath);
            var code = _ftpManager.UploadFileForCurl(selectedPath, remotePath, (nowSize, total) =>
            {
                if (nowSize == 0)
                    return;
                var percentage = CalculatePercentage(nowSize, totalSize);
                if (percentage - progress > 1)
                {
                    progress = (int)percentage;
                    updateProgress?.Invoke(0, progress, null);
                }
            });
            // The curl session is closed, reinitialized and reconnected after every upload,
            // successful or not.
            _ftpManager.CloseCurl();
            _ftpManager.InitCurl();
            _ftpManager.ConnectCurl(20, 6000);
            // The final callback carries the curl code as its first argument, with the last
            // reported percentage.
            updateProgress?.Invoke((int)code, progress, null);
            return code == CurlCode.Ok;
        }

        /// <summary>
        /// Treats nowSize as the byte count so far for the current file and adds only the increase
        /// since the previous callback to the running total. Example: total 1000, callbacks 300
        /// then 500 for one file add 300 then 200, giving 30% and 50%. Stops at the first failed
        /// file, leaving files already written in place.
        /// </summary>
        private bool DownloadFiles(string selectedPath, List<DeviceFileEntry> downloadFilePaths, int substringLength, Action<int, int, string?>? updateProgress)
        {
            if (_ftpManager == null)
                return false;

            var totalSize = GetTotalSize(downloadFilePaths);
            long currentSize = 0;
            var progress = 0;
            foreach (var entry in downloadFilePaths)
            {
                // Checked before each file, so a cancel between transfers is reported as CANCEL.
                if (_cancelDownload)
                {
                    updateProgress?.Invoke(CANCEL, progress, null);
                    return false;
                }

                // Entries whose path would land outside selectedPath are skipped without being
                // reported.
                var localFilePath = GetLocalPathWithin(selectedPath, entry.FilePath[substringLength..]);
                if (localFilePath == null)
                    continue;
                // An existing local file is not overwritten; a numbered name is chosen instead.
                var filePath = GetAvailableFileName(localFilePath);
                long lastSize = 0;
                var code = _ftpManager.DownloadFileForCurl(filePath, entry.FilePath, (nowSize, total) =>
                {
                    if (nowSize == 0)
                        return;
                    currentSize += nowSize - lastSize;
                    lastSize = nowSize;
                    var percentage = CalculatePercentage(currentSize, totalSize);
                    if (percentage - progress >= 1)
                    {
                        progress = (int)percentage;
                        updateProgress?.Invoke(0, progress, null);
                    }
                });
                if (code != CurlCode.Ok)
                {
                    // A transfer interrupted by CancelDownload is reported as CANCEL rather than
                    // its curl code.
                    updateProgress?.Invoke(_cancelDownload ? CANCEL : (int)code, progress, null);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the combined path only if it resolves inside basePath, with an empty base
        /// meaning the current directory. Example: base "dl" and relative "../x" give "../x"
        /// relative to the root, so null is returned; a rooted relative path replaces the base in
        /// Path.Combine and is rejected the same way. A path equal to the base gives "." and is
        /// kept.
        /// </summary>
        private static string? GetLocalPathWithin(string basePath, string relativePath)
        {
            var combined = Path.Combine(basePath, relativePath);
            var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            var relative = Path.GetRelativePath(root, Path.GetFullPath(combined));
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
                return null;
            return combined;
        }

        private static long GetTotalSize(List<DeviceFileEntry> fileInfoItems)
        {
            long size = 0;
            foreach (var entry in fileInfoItems)
                size += entry.SizeValue;
            return size;
        }

        /// <summary>
        /// A zero or negative total yields 0; otherwise the value is rounded to two decimals and
        /// capped at 100, so 333 of 1000 gives 33.3.
        /// </summary>
        private static double CalculatePercentage(long current, long total) =>
            total <= 0 ? 0 : Math.Min(100, Math.Round((double)current / total * 100, 2));

        /// <summary>
        /// Example: if "a.txt" and "a (1).txt" exist, "a (2).txt" is returned. Only files are
        /// checked, not directories of the same name.
        /// </summary>
        public static string GetAvailableFileName(string originalPath)
        {
            // 如果文件不存在，直接返回原路径
            if (!File.Exists(originalPath))
                return originalPath;

            // 获取目录路径
            var directory = Path.GetDirectoryName(originalPath);
            if (directory == null)
                return originalPath;

            // 获取文件名（不带扩展名）和扩展名
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalPath);
            var extension = Path.GetExtension(originalPath);

            var counter = 1;
            string newPath;

            do
            {
                // 构建新的文件名：文件名 + (序号) + 扩展名
                newPath = Path.Combine(directory, $"{fileNameWithoutExt} ({counter}){extension}");
                counter++;
            } while (File.Exists(newPath));

            return newPath;
        }

        /// <summary>
        /// Stops at the first failure; entries already deleted stay deleted.
        /// </summary>
        private async Task<bool> DeleteMultiFile(List<DeviceFileEntry> fileList, FtpManager ftpManager)
        {
            foreach (var info in fileList)
            {
                if (!await DeleteSingleFile(info, ftpManager).ConfigureAwait(false)) return false;
            }
            return true;
        }

        /// <summary>
        /// A file is deleted by passing its parent directory and name separately; success is judged
        /// by membership in DeleteFileSuccessCodes. A directory is listed first, its contents
        /// deleted recursively, and only then the directory itself; a failed listing or any failed
        /// child returns false.
        /// </summary>
        private async Task<bool> DeleteSingleFile(DeviceFileEntry file, FtpManager ftpManager)
        {
            // 文件删除
            if (file.IsFile)
            {
                var filePath = Path.GetDirectoryName(file.FilePath);
                if (filePath == null)
                    return false;

                return FtpManager.DeleteFileSuccessCodes.Contains(ftpManager.DeleteFile(filePath, file.Name));
            }

            // 文件夹删除
            var (code, rawList) = await ftpManager.GetFtpDirectoryListAsync(file.FilePath).ConfigureAwait(false);
            if (code == SUCCESS)
            {
                // 是空文件夹
                var entries = GetFileInfoItems(rawList, file.FilePath);
                if (entries.Count == 0)
                    return FtpManager.DeleteFileSuccessCodes.Contains(ftpManager.DeleteDirectory(file.FilePath, file.Name));

                // 递归删除
                if (await DeleteMultiFile(entries, ftpManager).ConfigureAwait(false))
                    return FtpManager.DeleteFileSuccessCodes.Contains(ftpManager.DeleteDirectory(file.FilePath, file.Name));
            }
            return false;
        }

        /// <summary>
        /// 获取下载文件地址，递归获取源文件夹里的所有源文件
        /// </summary>
        private async Task GetDownloadFilePaths(List<DeviceFileEntry> filePaths, List<DeviceFileEntry> fileInfoItems, Action<string>? checkLocalDirectory = null)
        {
            // Without a bound manager the list is left unchanged.
            if (_ftpManager == null)
                return;

            foreach (var item in fileInfoItems)
            {
                // 若是文件，返回文件地址
                if (item.IsFile)
                {
                    filePaths.Add(item);
                    continue;
                }

                // 文件夹时，获取文件夹里的所有文件地址
                checkLocalDirectory?.Invoke(item.FilePath);

                var (code, rawList) = await _ftpManager.GetFtpDirectoryListAsync(item.FilePath).ConfigureAwait(false);
                // 文件夹列举失败时整个下载失败，不漏下其中的文件
                if (code != SUCCESS)
                    throw new IOException($"FTP list failed code={code} path={item.FilePath}");
                await GetDownloadFilePaths(filePaths, GetFileInfoItems(rawList, item.FilePath), checkLocalDirectory);
            }
        }

        /// <summary>
        /// Splits on CRLF or LF and drops lines that do not parse. Directories come before files,
        /// each group ordered by name with the default string comparer. The path is prefixed to
        /// each name as-is, so it needs a trailing "/"; directory entries get one appended, which
        /// keeps recursive listings consistent.
        /// </summary>
        private static List<DeviceFileEntry> GetFileInfoItems(string rawList, string path)
        {
            var list = new List<DeviceFileEntry>();
            var lines = rawList.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
            var directories = new List<DeviceFileEntry>();
            var files = new List<DeviceFileEntry>();
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var entry = ParseUnixFormat(line, path);
                if (entry == null)
                    continue;

                if (entry.IsFile)
                    files.Add(entry);
                else
                    directories.Add(entry);
            }
            list.AddRange(directories.OrderBy(x => x.Name));
            list.AddRange(files.OrderBy(x => x.Name));
            return list;
        }

        /// 解析 Unix 风格的 FTP LIST 行
        private static DeviceFileEntry? ParseUnixFormat(string line, string path)
        {
            try
            {
                // ---------------------- 获取文件类型及属性 ----------------------
                var s = line.Trim();
                // Only the first character matters: 'd' marks a directory, anything else a file.
                var isDir = s[..9][0] == 'd';
                // Skips the 10-character permission field and one space, then trims, leaving the
                // link count first.
                s = s[11..].Trim();

                // ---------------------- 获取文件大小 ----------------------
                CutSubstringFromStringWithTrim(ref s);
                CutSubstringFromStringWithTrim(ref s);
                CutSubstringFromStringWithTrim(ref s);
                var firstSpaceIndex = s.IndexOf(' ');
                var size = long.Parse(s.Substring(0, firstSpaceIndex));
                CutSubstringFromStringWithTrim(ref s);

                // ---------------------- 获取修改日期 ----------------------
                var splitS = s.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                // The date is month, day and then either a time or a year. With a year, the first
                // space at or after index 8 falls right after it, whether the day has one or two
                // digits.
                var endIndex = 8;

                // 处理时间，确认字符串中是否包含年份
                var containTime = splitS[2];
                if (containTime.Contains(':', StringComparison.CurrentCulture))
                {
                    // A time means the year is omitted, so the current local year and a space (5
                    // characters) are prepended and the search start moves to 13, which again
                    // lands just past the time.
                    s = s.Insert(0, $"{DateTime.Now.Year} ");
                    endIndex += 5;
                }

                // 时间转换
                var pasedTime = DateTime.Parse(CutSubstringFromStringWithTrim(ref s, startIndex: endIndex), CultureInfo.InvariantCulture);

                // ---------------------- 获取文件名 ----------------------
                var name = s;

                // 组装下载文件的地址
                var tt = isDir ? path + name + "/" : path + name;

                return new
                (
                    Name: name,
                    FilePath: tt,
                    SizeValue: size,
                    ModifyTime: pasedTime.ToString("yyyy.MM.dd HH:mm:ss"),
                    IsFile: !isDir
                );
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the text before the first c at or after startIndex and replaces s with the
        /// trimmed rest. When c is absent, IndexOf yields -1 and the range throws
        /// ArgumentOutOfRangeException, which ParseUnixFormat's filter catches as an
        /// ArgumentException.
        /// </summary>
        private static string CutSubstringFromStringWithTrim(ref string s, char c = ' ', int startIndex = 0)
        {
            var szCopy = s.IndexOf(c, startIndex);
            var newStr = s[..szCopy];
            s = s[szCopy..].Trim();
            return newStr;
        }
    }
}
