/*
 * Downloads one file from a device through the gateway's callback-based DownloadAsync, wrapping
 * the callback in a TaskCompletionSource so callers can await a single result code. RunAsync first
 * rejects an empty device path, then makes sure the local folder exists, then maps the gateway
 * reply onto DownloadFileResultEnum.
 */
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using brireria.Core.Device.Model.Constant;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace Brireria.Core.ProgramImport.TaskImpl
{
    /// <summary>
    /// 从设备下载一个文件到本地（经设备网关，按文件在设备上的路径读取）。
    /// </summary>
    internal class DownloadFileTask
    {
        private readonly DeviceModel _deviceModel;
        private readonly string _remotePath;
        private readonly string _localPath;

        public DownloadFileTask(DeviceModel deviceModel, string remotePath, string localPath)
        {
            _deviceModel = deviceModel;
            _remotePath = remotePath;
            _localPath = localPath;
        }

        /// <summary>
        /// 网络不通或超时（含取消）为 Fail_Network，本地写不进为 Fail_WriteError，设备回应出错（如文件不存在）为 Fail_ProtocolError。
        /// </summary>
        public async Task<DownloadFileResultEnum> RunAsync(CancellationToken cancellationToken)
        {
            // Checked before any I/O, so callers can tell a missing device path apart from other
            // failures.
            if (string.IsNullOrEmpty(_remotePath))
            {
                return DownloadFileResultEnum.Fail_RemoteFilePathEmpty;
            }

            try
            {
                // A local path with no folder part throws here and is reported as a write error.
                Directory.CreateDirectory(Path.GetDirectoryName(_localPath));
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.ImportExport, $"{_deviceModel.Sn} 下载 {_remotePath} 无法创建本地目录 {_localPath}", e);
                return DownloadFileResultEnum.Fail_WriteError;
            }

            // Continuations run asynchronously, so code after the await does not run inline inside
            // the gateway's callback when it calls SetResult.
            var completion = new TaskCompletionSource<ResultData<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            GatewayProtocol.Instance.DownloadAsync(new GatewayProtocolCallBack<string>(completion.SetResult), _deviceModel, _localPath, _remotePath,
                null, cancellationToken);
            var result = await completion.Task.ConfigureAwait(false);
            NLogHelper.LogDebug(LogModuleType.ImportExport, $"{_deviceModel.Sn} 下载 {_remotePath} code={result.Code} message={result.Message}");
            if (result.IsSuccess)
            {
                // Gateway success still counts as a write error when no file exists at the local
                // path.
                return File.Exists(_localPath) ? DownloadFileResultEnum.Success : DownloadFileResultEnum.Fail_WriteError;
            }

            // Any code other than the two listed, including device error replies, maps to
            // Fail_ProtocolError.
            return result.Code switch
            {
                IHttpClient.FileWriteExceptionCode => DownloadFileResultEnum.Fail_WriteError,
                (int)ErrorCode.SDK_LOGIN_FAIL_NETWORK_ERROR => DownloadFileResultEnum.Fail_Network,
                _ => DownloadFileResultEnum.Fail_ProtocolError,
            };
        }
    }
}
