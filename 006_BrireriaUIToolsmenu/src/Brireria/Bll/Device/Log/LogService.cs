/*
 * Sends debug-tool log commands to the device last given to SetDeviceModel. Zip-path and download
 * calls go through the device's LogRepository. Cleaning, syslog config, service switches and
 * logcat settings go straight to GatewayProtocol on fixed paths, and all of these writes pass
 * through Put. With no device set, the calls return without invoking their callbacks; the one
 * exception is a download with a bad path result, which still reports its error.
 */
using Brireria.Base.Log;
using Brireria.Bll.Device.Log.Model;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using Brireria.Core.Device.Log;
using Brireria.Core.Device.Log.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Newtonsoft.Json.Linq;

namespace Brireria.Bll.Device.Log
{
    /// <summary>
    /// 调试工具的设备日志操作：日志压缩包路径与下载、清除日志、系统日志配置、SSH 与 logcat 开关。
    /// 作用于最近一次 SetDeviceModel 的设备；未设置设备时不请求也不回调。
    /// </summary>
    public class LogService
    {
        /// <summary>
        /// The core and syssetting service-status paths take the same ServiceStatusObj body.
        /// </summary>
        private const string CleanSysLogPath = "/terminal/core/v1/log/system/clean";
        private const string SysLogConfigPath = "/terminal/core/v1/log/system/config";
        private const string ServiceStatusPath = "/terminal/core/v1/service/status";
        private const string SyssettingServiceStatusPath = "/terminal/syssetting/v1/service/status";
        private const string LogcatSettingPath = "/terminal/core/v1/log/logcat";

        public static LogService Instance { get; } = new LogService();

        private DeviceModel _deviceModel;

        private LogService()
        {
        }

        public void SetDeviceModel(DeviceModel deviceModel)
        {
            _deviceModel = deviceModel;
        }

        /// <summary>
        /// 设备树选中项：设备时作用于它，分组或 null 时不再作用于任何设备
        /// </summary>
        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            SetDeviceModel((treeItemModel as TreeDeviceItemModel)?.DeviceModel);
        }

        /// <summary>
        /// 让设备压缩系统日志，回调压缩包在设备上的路径
        /// </summary>
        public void GetSysLogFtpPath(Action<ResultData<LogZipPath>> onResult)
        {
            Repository()?.GetSysLogFtpPath(onResult);
        }

        /// <summary>
        /// 让设备压缩运行日志，回调压缩包在设备上的路径
        /// </summary>
        public void GetRunningLogFtpPath(Action<ResultData<LogZipPath>> onResult)
        {
            Repository()?.GetRunningLogFtpPath(onResult);
        }

        /// <summary>
        /// 把 pathResult 给出的设备日志压缩包下载到 localPath；进度以 0–100 回调
        /// </summary>
        public void DownloadRemoteSoftLogFile(ResultData<LogZipPath> pathResult, string localPath, Action<int> onProgress, Action<ResultData<string>> onResult)
        {
            // A null result, a failed result or an empty ZipUrl is reported through onResult with
            // the result's code, or -1 when there is no result.
            if (pathResult == null || !pathResult.IsSuccess || string.IsNullOrEmpty(pathResult.Data?.ZipUrl))
            {
                NLogHelper.LogWarn("下载日志失败，未取得日志路径：" + pathResult?.Message);
                onResult?.Invoke(ResultData<string>.Error(pathResult?.Code ?? -1, pathResult?.Message));
                return;
            }

            var repository = Repository();
            // Unlike the path failure above, a missing device returns without calling onResult.
            if (repository == null)
            {
                return;
            }

            // CancellationToken.None means the download cannot be cancelled from here.
            repository.DownloadLog(localPath, pathResult.Data.ZipUrl, onResult, (transferred, total) =>
            {
                // Progress is reported only when the total is known; e.g. 512 of 2048 gives 25.
                // Multiplying before dividing keeps integer division from rounding small fractions
                // to 0.
                if (total > 0)
                {
                    onProgress?.Invoke((int)(transferred * 100 / total));
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// 清除设备上的系统日志
        /// </summary>
        public void CleanSysLog(Action<ResultData<object>> onResult)
        {
            // The clean request carries an empty JSON object as its content.
            Put(CleanSysLogPath, new { }, onResult);
        }

        public void GetSysLogConfig(Action<ResultData<SysLogConfigPara>> onResult)
        {
            if (_deviceModel == null)
            {
                return;
            }

            // Unlike the setters, this read goes out as a GET with a callback typed to
            // SysLogConfigPara.
            GatewayProtocol.Instance.GetAsync(new GatewayProtocolCallBack<SysLogConfigPara>(onResult), _deviceModel, SysLogConfigPath);
        }

        public void SetSysLogConfig(SetSysLogConfigPara param, Action<ResultData<object>> onResult)
        {
            Put(SysLogConfigPath, param, onResult);
        }

        /// <summary>
        /// 设置设备服务开关（SSH、监控网页）
        /// </summary>
        public void SetSshAndMonitorWeb(ServiceStatusObj serviceStatus, Action<ResultData<object>> onResult)
        {
            Put(ServiceStatusPath, serviceStatus, onResult);
        }

        /// <summary>
        /// 同 SetSshAndMonitorWeb，发给系统设置服务
        /// </summary>
        public void SetSshAndMonitorWebSyssetting(ServiceStatusObj serviceStatus, Action<ResultData<object>> onResult)
        {
            Put(SyssettingServiceStatusPath, serviceStatus, onResult);
        }

        public void SetLogcatSetting(JObject setting, Action<ResultData<object>> onResult)
        {
            Put(LogcatSettingPath, setting, onResult);
        }

        /// <summary>
        /// A new DeviceControlRepositories is built per call so it follows the current device; the
        /// result is null when no device is set.
        /// </summary>
        private LogRepository Repository()
        {
            return _deviceModel == null ? null : new DeviceControlRepositories(_deviceModel).LogRepository;
        }

        /// <summary>
        /// Shared by the setters: with no device it returns without calling onResult; otherwise the
        /// content goes out with the PUT to path.
        /// </summary>
        private void Put(string path, object content, Action<ResultData<object>> onResult)
        {
            if (_deviceModel == null)
            {
                return;
            }

            GatewayProtocol.Instance.PutAsync(new GatewayProtocolCallBack<object>(onResult), _deviceModel, path, content: content);
        }
    }
}
