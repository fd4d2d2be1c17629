/*
 * Downloads upgrade files through a single shared instance and reports progress and the final
 * outcome of each file through the OnDownloadComplete event. StartDownload reserves the local path
 * in a concurrent task table, then either reports success at once for a file that is already there
 * or starts an asynchronous download. The download goes to a "_temp" sibling path. A 512 response
 * is retried, and the MD5 is checked before the temp file is renamed into place. The task entry is
 * released only after the final event has been raised.
 */
using System.Collections.Concurrent;
using brireria.Core.Device;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    ///     下载升级文件助手类
    /// </summary>
    public class DownloadUpgradeFileHelper
    {
        /// <summary>
        /// The first argument is always the localPath given to StartDownload, so subscribers can
        /// match events to requests. transferringResult is filled only for
        /// DownloadType.Transferring.
        /// </summary>
        public delegate void DownloadCallback(string loaclPath, DownloadType downloadType,
            TransferringResult transferringResult = null);

        private static readonly object InstanceLock = new();
        private static DownloadUpgradeFileHelper _instance;

        private DownloadUpgradeFileHelper()
        {
        }

        /// <summary>
        /// Double-checked locking: the unlocked read serves later calls, and the lock with ??=
        /// keeps racing first callers from creating two instances.
        /// </summary>
        public static DownloadUpgradeFileHelper Instance
        {
            get
            {
                if (_instance != null) return _instance;
                lock (InstanceLock)
                {
                    _instance ??= new DownloadUpgradeFileHelper();
                }

                return _instance;
            }
        }

        /// <summary>
        ///     下载任务列表
        /// </summary>
        private readonly ConcurrentDictionary<string, DownloadRequest> _downloadTasks = new();

        /// <summary>
        /// Progress ticks, success and failure all arrive through this one event, distinguished by
        /// DownloadType.
        /// </summary>
        public event DownloadCallback OnDownloadComplete;

        /// <summary>
        ///     启动下载
        /// </summary>
        /// <param name="localPath">本地路径</param>
        /// <param name="downloadRequest">下载请求</param>
        public void StartDownload(string localPath, DownloadRequest downloadRequest)
        {
            // A second request for a path that is already in flight is dropped without any
            // callback.
            if (!_downloadTasks.TryAdd(localPath, downloadRequest))
                return;
            // An existing file counts as complete without checking its MD5.
            if (!FileHelper.IsExistFile(localPath))
            {
                Download(localPath, downloadRequest);
                return;
            }

            OnDownloadComplete?.Invoke(localPath, DownloadType.Success);
            _downloadTasks.Remove(localPath, out _);
        }

        /// <summary>
        ///     下载
        /// </summary>
        /// <param name="localPath">本地路径</param>
        /// <param name="downloadRequest">下载请求</param>
        private void Download(string localPath, DownloadRequest downloadRequest, int tryCount = 0)
        {
            //最终md5是源文件名 在本地路径加个临时标记 避免错乱md5
            var localPathTemp = FileHelper.AddSuffix(localPath, "_temp");
            // A temp file left by an earlier attempt is removed so stale bytes are not hashed with
            // the new download.
            FileHelper.DeleteFile(localPathTemp);
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"文件下载路径:{downloadRequest.Url} {localPathTemp}");
            // The call is not awaited, so StartDownload returns at once and the outcome arrives in
            // 回调.
            brireria.Core.Device.Protocol.HttpsProtocol.Instance.DownloadAsync<string>(回调, downloadRequest.Url, null, localPathTemp,
                progressCallback: 回调函数);
            return;

            void 回调(HttpResponseData<string> res)
            {
                tryCount++;
                // tryCount counts finished attempts, so 512 is retried at most twice: 0→1 retries,
                // 1→2 retries, 2→3 falls through to failure. Returning here keeps the path
                // reserved in _downloadTasks during the retry.
                if (res.Code == 512 && tryCount < 3)
                {
                    Download(localPath, downloadRequest, tryCount);
                    return;
                }

                if (res.IsSuccess)
                {
                    DownloadSuccess(localPath, downloadRequest, localPathTemp);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Upgrade, $"文件下载失败:{localPathTemp} {res.Code}");
                    OnDownloadComplete?.Invoke(localPath, DownloadType.Failed);
                }

                // Releasing the entry only after the final event lets a later StartDownload for
                // the same path go ahead.
                _downloadTasks.Remove(localPath, out _);
            }

            void 回调函数(long transferred, long total)
            {
                // TransferringResult takes the total first and the transferred count second.
                OnDownloadComplete?.Invoke(localPath, DownloadType.Transferring,
                    new TransferringResult(total, transferred));
            }
        }

        private void DownloadSuccess(string localPath, DownloadRequest downloadRequest, string localPathTemp)
        {
            // On an MD5 mismatch the temp file stays on disk until the next Download for this path
            // deletes it.
            if (downloadRequest.MD5 == FileManager.GetMD5WithFilePath(localPathTemp, false))
            {
                // The target is the request's LocalPath, while the event reports the localPath
                // argument.
                if (FileHelper.RenameFile(localPathTemp, downloadRequest.LocalPath))
                {
                    OnDownloadComplete?.Invoke(localPath, DownloadType.Success);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Upgrade, $"重命名文件失败:{localPathTemp}");
                    OnDownloadComplete?.Invoke(localPath, DownloadType.Failed);
                }
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"文件MD5不一致:{localPathTemp}");
                OnDownloadComplete?.Invoke(localPath, DownloadType.Failed);
            }
        }
    }
}
