using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using Brireria.Base.Log;
using Brireria.Bll.Model.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Local;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Model.Upgrade;
using Newtonsoft.Json;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 升级执行基类：本地包上传到设备后下发升级命令，再由子类跟踪升级进度；
    /// 在线升级先把升级包下载到本机，再走同一流程。
    /// 状态与进度通过 UpgradeCallback 报告。
    /// </summary>
    public abstract class AbsUpgradeExecuter
    {
        /// <summary>
        /// 升级超时（秒）
        /// </summary>
        protected const int UPGRADE_TIMEOUT = 1200;

        /// <summary>
        /// 系统包的人造进度总时长（秒）
        /// </summary>
        protected const long SYSTEM_TIME = 600;

        protected const int TOTAL_PROGRESS = 100;

        /// <summary>
        /// 升级包在设备上的存放目录
        /// </summary>
        public const string REMOTE_UPGRADE_DIR = "/sdcard/upgrade/";

        /// <summary>
        /// OTA 状态查询间隔，连续查询失败达到上限时报告 GetOTAUpgradeStateFailed
        /// </summary>
        private const int OTA_STATE_POLL_INTERVAL_MS = 1000;
        private const int OTA_STATE_FAIL_LIMIT = 10;

        protected readonly DeviceModel _deviceModel;
        private readonly Task<string> _getMd5Task;

        /// <summary>
        /// 开始升级时设备的系统版本与主程序版本
        /// </summary>
        protected readonly string _systemVersion;
        protected readonly string _mainVersion;

        protected AbsUpgradeExecuter(DeviceModel deviceModel, Task<string> getMd5Task)
        {
            _deviceModel = deviceModel;
            _getMd5Task = getMd5Task;
            // Versions are captured at construction, so later changes to the device model do not
            // affect CheckVersion.
            _systemVersion = deviceModel?.Version?.SystemVersion;
            _mainVersion = deviceModel?.Version?.TerminalMainVersion;
        }

        protected IUpgradeRepository UpgradeRepository => new UpgradeRepository(_deviceModel);

        public abstract void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback);

        protected abstract Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest localUpgradeRequest, UpgradeCallback upgradeCallback, bool isOnlineTrigger = false);

        protected abstract void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version, bool isOnlineTrigger = false, bool isLocalUpgrade = true);

        #region 升级流程

        /// <summary>
        /// 上传升级包（Transferring → TransferCompleted），再下发升级命令。
        /// isOnlineTrigger 为在线升级下载完成后触发；isLocalUpgrade 为 false 时按在线升级计算超时。
        /// </summary>
        protected async void Upgrade(BaseUpgradeRequest request, UpgradeCallback upgradeCallback, bool isOnlineTrigger, bool isLocalUpgrade)
        {
            try
            {
                // The MD5 is fetched only when the request has none. A null result becomes an
                // empty string. The request object itself is modified.
                if (string.IsNullOrEmpty(request.MD5) && _getMd5Task != null)
                {
                    request.MD5 = await _getMd5Task.ConfigureAwait(false) ?? string.Empty;
                }

                // UpgradeRepository builds a new instance on every access, so one instance is kept
                // for both upload and command.
                var repository = UpgradeRepository;
                var remotePath = REMOTE_UPGRADE_DIR + request.UpgradeFileName;
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 开始上传升级包 {request.LocalPath} -> {remotePath}");
                upgradeCallback(UpgradeState.Transferring, new UpgradeProgress(0));
                var upload = await UploadAsync(repository, request.LocalPath, remotePath, upgradeCallback).ConfigureAwait(false);
                if (!upload.IsSuccess)
                {
                    NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 上传升级包失败 code={upload.Code} msg={upload.OriginalMessage}");
                    upgradeCallback(UpgradeState.TransferFailed, new UpgradeFailedResult { ErrorCode = upload.Code, Description = upload.OriginalMessage });
                    return;
                }

                // Prefers the path the device reports after upload. SendUpgradeCommand uses it,
                // falling back to the composed path.
                RemoteFilePath = upload.Data?.FilePath ?? remotePath;
                upgradeCallback(UpgradeState.TransferCompleted, null);
                await SendUpgradeCommand(repository, request, upgradeCallback, isOnlineTrigger).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Upgrade, $"{_deviceModel?.Sn} 升级异常", ex);
                upgradeCallback(UpgradeState.UnknownFailed, null);
            }
        }

        /// <summary>
        /// 升级包在设备上的路径（上传成功后）
        /// </summary>
        protected string RemoteFilePath { get; private set; }

        private Task<ResultData<GatewayFilePath>> UploadAsync(IUpgradeRepository repository, string localPath, string remotePath, UpgradeCallback upgradeCallback)
        {
            // Continuations run off the repository's callback thread. TrySetResult ignores any
            // second callback.
            var tcs = new TaskCompletionSource<ResultData<GatewayFilePath>>(TaskCreationOptions.RunContinuationsAsynchronously);
            repository.UploadFile(localPath, remotePath,
                (transferred, total) => AnalysisUpgrading(upgradeCallback, new TransferringResult(total, transferred), UpgradeState.Transferring),
                result => tcs.TrySetResult(result));
            return tcs.Task;
        }

        /// <summary>
        /// 下发升级命令；成功后报告 Upgrading 并开始跟踪进度，失败报告 SendUpgradeCommandFailed
        /// </summary>
        protected async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest request, UpgradeCallback upgradeCallback, UpdateType updateType, bool isOnlineTrigger)
        {
            var local = request as LocalUpgradeRequest;
            var command = new UpgradeCommandData
            {
                filePath = RemoteFilePath ?? REMOTE_UPGRADE_DIR + request.UpgradeFileName,
                md5 = request.MD5,
                version = request.Version,
                isSystemPackage = request.IsSystemPackage,
                updateType = updateType.ToString(),
                isDegrade = request is LocalDegradeRequest,
                packageType = local?.PackageType?.ToString(),
                startupAfterInstalled = local?.StartupAfterInstalled,
                startupAfterBoot = local?.StartupAfterBoot,
            };

            var tcs = new TaskCompletionSource<ResultData<object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            upgradeRepository.SendUpgradeCommand(command, result => tcs.TrySetResult(result));
            var response = await tcs.Task.ConfigureAwait(false);
            if (!response.IsSuccess)
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 下发升级命令失败 code={response.Code} msg={response.OriginalMessage}");
                upgradeCallback(UpgradeState.SendUpgradeCommandFailed, new UpgradeFailedResult { ErrorCode = response.Code, Description = response.OriginalMessage });
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 升级命令已下发 version={request.Version} system={request.IsSystemPackage}");
            upgradeCallback(UpgradeState.Upgrading, new UpgradeProgress(0));
            // Progress tracking counts as local exactly when the command was not online-triggered.
            GetUpgradeProgress(upgradeCallback, request.IsSystemPackage, request.Version, isOnlineTrigger, !isOnlineTrigger);
        }

        /// <summary>
        /// 在线升级：先下载升级包到本机（DownLoading），下载成功后上传并升级
        /// </summary>
        public void OnlineUpgrade(OnlineUpgradeRequest request, UpgradeCallback upgradeCallback)
        {
            DownloadUpgradeFileHelper.DownloadCallback onDownload = null;
            // The delegate is declared first so the lambda can refer to itself and unsubscribe.
            onDownload = (localPath, downloadType, transferringResult) =>
            {
                // The download helper is a shared instance raising events for every download, so
                // events for other local paths are ignored.
                if (localPath != request.LocalPath)
                {
                    return;
                }
                switch (downloadType)
                {
                    case DownloadType.Transferring:
                        if (transferringResult != null)
                        {
                            AnalysisUpgrading(upgradeCallback, transferringResult, UpgradeState.DownLoading);
                        }
                        break;
                    case DownloadType.Success:
                        // Unsubscribing on success or failure stops a later event for the same
                        // path from starting a second upgrade.
                        DownloadUpgradeFileHelper.Instance.OnDownloadComplete -= onDownload;
                        // Marks the upload and command as online-triggered, so progress tracking
                        // runs in online mode.
                        Upgrade(request, upgradeCallback, true, false);
                        break;
                    case DownloadType.Failed:
                        DownloadUpgradeFileHelper.Instance.OnDownloadComplete -= onDownload;
                        upgradeCallback(UpgradeState.DownLoadFailed, null);
                        break;
                }
            };
            // Subscribing before StartDownload means a download that completes immediately is not
            // missed.
            DownloadUpgradeFileHelper.Instance.OnDownloadComplete += onDownload;
            DownloadUpgradeFileHelper.Instance.StartDownload(request.LocalPath, new DownloadRequest
            {
                Url = request.Url,
                MD5 = request.MD5,
                LocalPath = request.LocalPath,
            });
        }

        #endregion

        #region 升级前校验

        /// <summary>
        /// 升级包支持的产品中有本设备的产品名（列表为空表示不限产品）
        /// </summary>
        protected bool CheckProduct(List<string> supportProducts)
        {
            if (supportProducts == null || supportProducts.Count == 0)
            {
                return true;
            }
            // Matching trims and ignores case. A null product name matches only null list entries.
            var supported = supportProducts.Any(x => string.Equals(x?.Trim(), _deviceModel.ProductName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!supported)
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 产品 {_deviceModel.ProductName} 不在升级包支持列表中");
            }
            return supported;
        }

        /// <summary>
        /// 升级包版本不低于设备当前版本（系统包比系统版本，否则比主程序版本）；版本未知时不阻止
        /// </summary>
        protected bool CheckVersion(string version, bool isSystem)
        {
            var current = isSystem ? _systemVersion : _mainVersion;
            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(version))
            {
                return true;
            }
            // Equal versions pass. "V1.2" against "1.2.0" compares as 0, and "2.10" is newer than
            // "2.9".
            return CompareVersion(version, current) >= 0;
        }

        /// <summary>
        /// 比较两个版本号：去掉前缀 V 后按点分的数字逐段比较，段数不同时缺少的段按 0
        /// </summary>
        protected static int CompareVersion(string left, string right)
        {
            var a = SplitVersion(left);
            var b = SplitVersion(right);
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var x = i < a.Length ? a[i] : 0;
                var y = i < b.Length ? b[i] : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        private static long[] SplitVersion(string version)
        {
            // Each segment keeps only its leading digits: "3-beta" gives 3, and an empty or
            // non-numeric segment gives 0.
            return version.Trim().TrimStart('V', 'v').Split('.')
                .Select(part => long.TryParse(new string(part.TakeWhile(char.IsDigit).ToArray()), out var number) ? number : 0)
                .ToArray();
        }

        /// <summary>
        /// 由设备校验升级包描述；请求失败为 FeasibilityVerificationError
        /// </summary>
        protected async Task<CheckIsCanUpgradeResult> Verification(string descriptionInfo)
        {
            var tcs = new TaskCompletionSource<ResultData<UpgradeCheckData>>(TaskCreationOptions.RunContinuationsAsynchronously);
            UpgradeRepository.CheckUpgrade(descriptionInfo, result => tcs.TrySetResult(result));
            var response = await tcs.Task.ConfigureAwait(false);
            // Result numbers outside CheckIsCanUpgradeResult are reported as
            // FeasibilityVerificationError, like request failures.
            if (!response.IsSuccess || response.Data == null || !Enum.IsDefined(typeof(CheckIsCanUpgradeResult), response.Data.result))
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 升级可行性校验失败 code={response.Code} msg={response.OriginalMessage}");
                return CheckIsCanUpgradeResult.FeasibilityVerificationError;
            }
            return (CheckIsCanUpgradeResult)response.Data.result;
        }

        #endregion

        #region 进度

        /// <summary>
        /// 按传输字节数报告百分比进度
        /// </summary>
        protected void AnalysisUpgrading(UpgradeCallback upgradeCallback, TransferringResult transferringResult, UpgradeState upgradeState)
        {
            upgradeCallback(upgradeState, new UpgradeProgress(ToPercent(transferringResult)));
        }

        /// <summary>
        /// 在线升级触发的升级进度，报告为 OtaUpgrading
        /// </summary>
        protected void AnalysisOnlineOtaUpgrading(UpgradeCallback upgradeCallback, TransferringResult transferringResult, UpgradeState upgradeState)
        {
            // Only Upgrading is renamed; every other state passes through unchanged.
            upgradeCallback(upgradeState == UpgradeState.Upgrading ? UpgradeState.OtaUpgrading : upgradeState, new UpgradeProgress(ToPercent(transferringResult)));
        }

        private static int ToPercent(TransferringResult transferringResult)
        {
            // A missing or non-positive Total reports 0, which also avoids dividing by zero.
            if (transferringResult == null || transferringResult.Total <= 0)
            {
                return 0;
            }
            // Integer percentage of bytes moved. For example, 512 of 2048 gives 25. The clamp
            // keeps a Transferred larger than Total at 100.
            return (int)Math.Clamp(transferringResult.Transferred * TOTAL_PROGRESS / transferringResult.Total, 0, TOTAL_PROGRESS);
        }

        /// <summary>
        /// 每秒查询一次设备的 OTA 升级状态并报告进度（OtaUpgrading）；
        /// 设备报告完成后交给 onUpgradeFinished（等待设备重启），报告失败时为 FailUpgrading，
        /// 连续查询失败达到上限时为 GetOTAUpgradeStateFailed。
        /// </summary>
        protected void StartOtaUpgradeStatePolling(IOtaUpgradeRespository otaUpgradeRespository, UpgradeCallback upgradeCallback, bool isSystemPackage,
            string version, bool isLocalUpgrade, bool isOnlineTrigger, Action<UpgradeCallback> onUpgradeFinished)
        {
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 开始查询OTA升级状态 system={isSystemPackage} version={version} local={isLocalUpgrade} online={isOnlineTrigger}");
            var failCount = 0;
            void Poll()
            {
                UpgradeProgressCheck.Instance.AddUpgradeProgressCheckTask(otaUpgradeRespository, result =>
                {
                    // An unsuccessful request and an empty or unparsable body count alike as one
                    // failed query.
                    var state = result.IsSuccess ? OtaState.From(result.OriginalData) : null;
                    if (state == null)
                    {
                        // Counts consecutive failures only, because any parsed state resets it.
                        // With the 1 s interval the limit is reached after roughly 10 s plus
                        // request time.
                        if (++failCount >= OTA_STATE_FAIL_LIMIT)
                        {
                            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 查询OTA升级状态连续失败 {failCount} 次 code={result.Code}");
                            upgradeCallback(UpgradeState.GetOTAUpgradeStateFailed, null);
                            return;
                        }
                        PollLater();
                        return;
                    }

                    failCount = 0;
                    if (state.IsFailed)
                    {
                        upgradeCallback(UpgradeState.FailUpgrading, new UpgradeFailedResult { ErrorCode = state.errorCode, Description = state.state });
                        return;
                    }

                    // Progress is reported before the finish check, so the final value reaches the
                    // caller before onUpgradeFinished.
                    upgradeCallback(UpgradeState.OtaUpgrading, new UpgradeProgress(Math.Clamp(state.progress, 0, TOTAL_PROGRESS)));
                    if (state.IsFinished)
                    {
                        NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} OTA升级完成，等待设备重启");
                        onUpgradeFinished?.Invoke(upgradeCallback);
                        return;
                    }
                    PollLater();
                });
            }

            // The next query runs on the thread pool one second after the previous result arrives,
            // so queries never overlap. There is no cancellation: polling ends only on finish,
            // device-reported failure or the failure limit.
            void PollLater() => Task.Delay(OTA_STATE_POLL_INTERVAL_MS).ContinueWith(_ => Poll());

            Poll();
        }

        /// <summary>
        /// 设备回应的 OTA 升级状态（state 为 upgrading / success / failed，progress 为 0-100）。
        /// OtaUpgradeState 尚无字段，这里从回应原文读取。
        /// </summary>
        private sealed class OtaState
        {
            public string state { get; set; }

            public int progress { get; set; }

            public int errorCode { get; set; }

            public bool IsFailed => string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// A progress of 100 or more counts as finished even when state is not "success".
            /// </summary>
            public bool IsFinished => string.Equals(state, "success", StringComparison.OrdinalIgnoreCase) || progress >= TOTAL_PROGRESS;

            public static OtaState From(string json)
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }
                try
                {
                    // Only JsonException is caught. A body of literal null deserialises to null
                    // and is counted as a failed query.
                    return JsonConvert.DeserializeObject<OtaState>(json);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        #endregion
    }
}
