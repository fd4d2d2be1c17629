/*
 * Drives a device firmware upgrade after the inherited logic sends the command. It checks whether
 * an upgrade is allowed, fetches a package from the cloud, and then tracks completion. Completion
 * is detected from the device's status-change messages: going offline means the device is
 * restarting, and a later reconnect or logged-in state triggers a version check that reports
 * success or failure. At the same time, a loop that ticks once per second reports artificial
 * progress and declares failure on timeout. Both paths share _isUploading and _isUpProgress, and
 * Unsubscribe clears _isUploading so the loop ends without reporting a timeout.
 */
using brireria.Core.Device;
using Brireria.Core.Device.Control.Upgrade.Local;
using Brireria.Core.Device.Control.Upgrade.Online;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.Upgrade;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Threading;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 升级执行逻辑
    /// </summary>
    public class UpgradeExecuter : AbsUpgradeExecuter
    {
        /// <summary>
        /// Timeout in seconds, used only when an upgrade is online-triggered and not local; every
        /// other case uses the inherited UPGRADE_TIMEOUT.
        /// </summary>
        private const int ARTIFICIAL_OTA_UPGRADE_TIMEOUT = 1800;//人造进度超时时间

        /// <summary>
        /// Tells the timeout loop whether to emit artificial progress. It is cleared once the
        /// device goes offline, so fake percentages stop while the timeout count keeps running.
        /// </summary>
        private bool _isUpProgress;// 上报进度
        /// <summary>
        /// Keeps the timeout loop alive. Unsubscribe clears it after the final result is reported,
        /// which ends the loop before it can report a timeout failure.
        /// </summary>
        private bool _isUploading;// 开始上传

        /// <summary>
        /// Kept so Unsubscribe can remove the same delegate. Each CheckUpgradeIsSuccess call
        /// overwrites it.
        /// </summary>
        private EventHandler<MessageEventArgs> _eventHandler;

        public UpgradeExecuter(DeviceModel deviceModel, Task<string> getMd5Task = null) : base(deviceModel, getMd5Task)
        {

        }

        /// <summary>
        /// The checks run in order and stop at the first failure: product support, then version,
        /// and only then the asynchronous Verification, whose result is returned unchanged.
        /// </summary>
        public async Task<CheckIsCanUpgradeResult> CheckIsCanUpgrade(string version, string descriptionInfo, bool isSystem, System.Collections.Generic.List<string> supportProducts)
        {

            if (!CheckProduct(supportProducts))
            {
                return CheckIsCanUpgradeResult.ProductNotSupported;
            }


            if (!CheckVersion(version, isSystem))
            {
                return CheckIsCanUpgradeResult.VersionLower;
            }

            return await Verification(descriptionInfo);
        }

        /// <summary>
        /// 向云平台查询设备可用的升级包（node 为匿名网关域名）；无可用包或请求失败时回调错误
        /// </summary>
        public async Task GetUpgradePackafeInfo(string node, Action<brireria.Core.Device.Model.Protocol.ResultData<GetUpgradePackageResult>> action)
        {
            // The `with` expression copies the context with authentication off and the anonymous
            // domain set to node, and the fixed factory makes this client use that copy.
            var context = new Brireria.Base.CloudPlatform.CloudRequestContextFactory().Create() with { IsAuthenticated = false, AnonymousDomain = node };
            var request = new Brireria.Base.CloudPlatform.CloudApisRequest(Brireria.Base.CloudPlatform.HttpsProtocol.CreateDefault(), new Brireria.Base.CloudPlatform.FixedCloudRequestContextFactory(context));
            // ProductName falls back to an empty string, so the parameter is always sent.
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                ["sn"] = _deviceModel.Sn,
                ["productName"] = _deviceModel.ProductName ?? string.Empty,
                ["systemVersion"] = _systemVersion,
                ["mainVersion"] = _mainVersion,
            };
            var response = await request.GetAsync<GetUpgradePackageResult>("v1/web-backend-service/device/upgrade/package", parameters: parameters);
            // A successful response without a package URL is treated like a failed request, so
            // Success is passed only when Data.Url is non-empty.
            if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.Url))
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 获取升级包失败 code={response.Code} message={response.Message}");
                action?.Invoke(brireria.Core.Device.Model.Protocol.ResultData<GetUpgradePackageResult>.Error(response.Code, response.Message?.ToString()));
                return;
            }

            action?.Invoke(brireria.Core.Device.Model.Protocol.ResultData<GetUpgradePackageResult>.Success(response.Data, _deviceModel.Sn));
        }

        public override void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            Upgrade(baseUpgradeRequest, upgradeCallback, false, false);
        }

        protected override async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository, BaseUpgradeRequest localUpgradeRequest, UpgradeCallback upgradeCallback, bool isOnlineTrigger = false)
        {
            // Every command from this executer uses UpdateType.AbPartition; only the
            // online-trigger flag is passed through.
            await SendUpgradeCommand(upgradeRepository, localUpgradeRequest, upgradeCallback, UpdateType.AbPartition, isOnlineTrigger);
        }

        protected override void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version, bool isOnlineTrigger = false,bool isLocalUpgrade = true)
        {
            //iot终端需要支持离线ota在线升级功能
            if (_deviceModel.SFConfig != null && _deviceModel.SFConfig.ConfigInfo.UpgProgressForOffline && isSystemPackage)
            {
                if ((new DeviceControlRepositories(_deviceModel).OtaUpgradeRespository is IOtaUpgradeRespository otaUpgradeRespository))
                {
                    // The supplied callback starts watching status changes and starts the timeout
                    // with progress reporting off, because progress comes from the device here.
                    StartOtaUpgradeStatePolling(otaUpgradeRespository, upgradeCallback, isSystemPackage, version,isLocalUpgrade, isOnlineTrigger, (cb) =>
                    {
                        CheckUpgradeIsSuccess(cb, isSystemPackage, version);
                        CheckIsTimeOut(cb, isSystemPackage, false, isOnlineTrigger, UPGRADE_TIMEOUT);
                    });
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} GetLocalUpgradeProgress OtaUpgradeRespository 为空");
                    // Without an OTA repository no progress can be tracked, so an unknown failure
                    // is reported immediately.
                    upgradeCallback(UpgradeState.UnknownFailed, null);
                }
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 不支持获取进度，人造进度");
                CheckUpgradeIsSuccess(upgradeCallback, isSystemPackage, version);

                // For example, an online-triggered, non-local upgrade gets 1800 seconds, while an
                // online-triggered local upgrade or any upgrade that is not online-triggered gets
                // UPGRADE_TIMEOUT.
                var timeoutSeconds = isOnlineTrigger && !isLocalUpgrade ? ARTIFICIAL_OTA_UPGRADE_TIMEOUT : UPGRADE_TIMEOUT;
                CheckIsTimeOut(upgradeCallback, isSystemPackage, true, isOnlineTrigger, timeoutSeconds);
            }
        }
        private void CheckIsTimeOut(UpgradeCallback upgradeCallback, bool isSystemPackage, bool isUpProgress, bool isOnlineTrigger = false, int timeoutSeconds = 1200)
        {
            _isUpProgress = isUpProgress;
            _isUploading = true;
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 开始升级超时检测 timeoutSeconds {timeoutSeconds} isUpProgress {isUpProgress} isOnlineTrigger {isOnlineTrigger}");

            // This is fire-and-forget: the caller returns at once while the loop runs on its own.
            _ = ReportUpgradeTimeoutAsync(upgradeCallback, isSystemPackage, isOnlineTrigger, timeoutSeconds);
        }
        private async Task ReportUpgradeTimeoutAsync(UpgradeCallback upgradeCallback, bool isSystemPackage, bool isOnlineTrigger, int timeoutSeconds)
        {
            // totalProgress is the number of one-second ticks that stand for 100%: SYSTEM_TIME for
            // system packages, 60 otherwise.
            long totalProgress = isSystemPackage ? SYSTEM_TIME : 60;
            long currentProgress = 0;
            long timeOutProgress = 0;
            // Each pass takes one second. The loop ends when Unsubscribe clears _isUploading or
            // when timeoutSeconds ticks have passed.
            while (_isUploading && timeOutProgress < timeoutSeconds)
            {
                ReportUpProgress(upgradeCallback, ref currentProgress, totalProgress, isOnlineTrigger);
                timeOutProgress += 1;
                await Task.Delay(1000).ConfigureAwait(false);
            }

            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 升级超时检测结果 timeOutProgress {timeOutProgress} timeoutSeconds {timeoutSeconds} _isUploading {_isUploading}");

            // Failure is reported only if the count reached the limit. If a result was reported
            // first, the loop exits with a smaller count and sends nothing.
            if (timeOutProgress == timeoutSeconds)
            {
                upgradeCallback(UpgradeState.UpgradeFailed, null);
            }
        }
        private void ReportUpProgress(UpgradeCallback upgradeCallback, ref long currentProgress, long totalProgress, bool isOnlineTrigger = false)
        {
            if (_isUpProgress)
            {
                // Progress stops rising at 95%, and the same value keeps being reported. With
                // totalProgress 60, 56 becomes 57, then 57/60 is 0.95, so it stays at 57.
                if (currentProgress / (double)totalProgress < 0.95)//进度上限为总时长的95%
                {
                    currentProgress += 1;
                }
                var transferringResult = new TransferringResult(totalProgress, currentProgress);
                // Online-triggered upgrades report through the online OTA analysis and others
                // through the local one, with the same state and tick values.
                if (isOnlineTrigger)
                {
                    AnalysisOnlineOtaUpgrading(upgradeCallback, transferringResult, UpgradeState.Upgrading);
                }
                else
                {
                    AnalysisUpgrading(upgradeCallback, transferringResult, UpgradeState.Upgrading);
                }
            }
        }

        /// <summary>
        /// The message key includes the serial number, so each executer only hears status changes
        /// of its own device.
        /// </summary>
        private string DeviceStatusChangedMessageType => $"DeviceStatusChanged{_deviceModel.Sn}";

        /// <summary>
        /// Called after the final success or failure report. It stops the timeout loop and removes
        /// the status handler.
        /// </summary>
        private void Unsubscribe()
        {
            _isUploading = false;
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 升级中状态变更，不再继续检测是否升级超时");
            if (_eventHandler != null)
            {
                MessageCenter.Instance.Unsubscribe(DeviceStatusChangedMessageType, _eventHandler);
            }
        }

        private void CheckUpgradeIsSuccess(UpgradeCallback upgradeCallback, bool isSystemPackage, string version)
        {
            NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} CheckUpgradeIsSuccess start");
            // isOffline is captured by the handler and carries the "offline seen" state between
            // messages; each message stores the value returned by the check.
            var isOffline = false;
            _eventHandler = (sender, message) =>
            {
                var value = message.Data;
                if (value is DeviceModel device)
                {
                    // The check runs off the dispatch thread, since the offline branch waits a
                    // second and the reconnect branch logs in.
                    TaskAsyncHelper.RunAsync(async () =>
                    {
                        isOffline = await CheckUpgradeIsSuccessByLoginAsync(device, upgradeCallback, isSystemPackage, isOffline, version).ConfigureAwait(false);
                    });
                }
            };
            MessageCenter.Instance.Subscribe(DeviceStatusChangedMessageType, _eventHandler, true, DispatcherPriority.DataBind, MessageDispatchMode.Route);
        }
        private async Task<bool> CheckUpgradeIsSuccessByLoginAsync(DeviceModel device, UpgradeCallback upgradeCallback, bool isSystemPackage, bool isOffline, string version)
        {
            // The expected order is Offline first, then ReConnect or OnlineLogged. Any state
            // before an offline transition falls to the last branch and is only logged.
            if (!isOffline && device.Status == DeviceStatus.Offline)//如果设备升级后离线，改变设备状态并改变升级进度
            {
                isOffline = true;
                // Once the device restarts, artificial progress stops being reported, but the
                // timeout keeps counting.
                _isUpProgress = false;//无进度
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{device.Sn} 设备离线 状态改变为：{device.Status} 自动登录：{device.AutoLogin}");
                // Progress is pushed to TOTAL_PROGRESS, and Restarting follows one second later.
                upgradeCallback(UpgradeState.Upgrading, new UpgradeProgress(TOTAL_PROGRESS));
                await Task.Delay(1000).ConfigureAwait(false);
                upgradeCallback(UpgradeState.Restarting, null);
                DeviceManager.Instance.UpdateDeviceAction(_deviceModel.Sn, DeviceAction.Restart);
            }
            else if (isOffline && device.Status == DeviceStatus.ReConnect && !device.AutoLogin)
            {
                // A reconnected device that will not log in by itself is logged in here, and the
                // outcome depends on both the login and the version.
                NLogHelper.LogInfo(LogModuleType.Upgrade, device.Sn + " 设备离线在上线 CheckAndAutoLogin start");
                AutoLoginHelper.Instance.CheckAndAutoLogin(device, false, (loginSuccess) =>
                {
                    NLogHelper.LogInfo(LogModuleType.Upgrade, $"{device.Sn} 设备离线在上线 CheckAndAutoLogin end TcpPort:{device.TcpPort} AutoLogin:{device.AutoLogin} loginSuccess:{loginSuccess}");
                    // A failed login and a version mismatch both report UpgradeFailed.
                    if (loginSuccess && CheckVersoin(device.Version, isSystemPackage, version))
                    {
                        upgradeCallback(UpgradeState.UpgradeSuccessed, null);
                    }
                    else
                    {
                        upgradeCallback(UpgradeState.UpgradeFailed, null);
                    }
                    Unsubscribe();
                }, "upgrade");
            }
            else if (isOffline && device.Status == DeviceStatus.OnlineLogged)//不需要通过登陆
            {
                // The device logged in on its own, so only the version decides the result.
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{device.Sn} 设备离线在上线（自动登录） OnlineLogged 自动登录：{device.AutoLogin}");
                if (CheckVersoin(device.Version, isSystemPackage, version))
                {
                    upgradeCallback(UpgradeState.UpgradeSuccessed, null);
                }
                else
                {
                    upgradeCallback(UpgradeState.UpgradeFailed, null);
                }
                Unsubscribe();
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{device.Sn} 其他情况,状态改变为：{device.Status} 自动登录：{device.AutoLogin} 是否离线过：{isOffline}");
            }

            return isOffline;
        }


        private bool CheckVersoin(FirmwareVersionInfo version, bool isSystemPackage, string versionStr)
        {
            // Without a reported version, success cannot be confirmed, so this counts as failure.
            if (version == null)
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 版本为空，无法判断升级是否成功");
                return false;
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Upgrade, $"{_deviceModel.Sn} 新上线设备版本：{version.SystemVersion} {version.TerminalMainVersion} 升级时设备版本：{_systemVersion} {_mainVersion} 升级目标版本：{versionStr}");
                if (isSystemPackage)
                {
                    // Only the text after a single "V" is compared. "V1.2" and "ABV1.2" both split
                    // into two parts ending in "1.2" and match, while a string with no V or with
                    // two Vs fails.
                    var systemVersionSplit = version.SystemVersion.Split("V");
                    var toUpdateVersionSplit = versionStr.Split("V");

                    return systemVersionSplit.Length == 2 && toUpdateVersionSplit.Length == 2 && systemVersionSplit[1] == toUpdateVersionSplit[1];
                }
                else
                {
                    // A main package counts as installed if the device reports the target version,
                    // or any main version different from the one recorded before the upgrade.
                    return version.TerminalMainVersion == versionStr || version.TerminalMainVersion != _mainVersion;
                }
            }
        }
    }
}
