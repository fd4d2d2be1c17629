/*
 * Singleton front end that sends screen-configuration requests for one device to the
 * screen-control repository built from that device. SetDeviceModel must run first: until it
 * receives a non-null device the repository is null, and the forwarding methods then do nothing,
 * so their callbacks never fire. Lists of cabinets are turned into a ScreenConfigInfo holding one
 * ScreenInfo by ConvertToScreenConfigInfo, which the config, port-config and resolution-check
 * calls share. CheckResolutionStatus turns the repository's callback call into an awaitable Task.
 */
using brireria.Core.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.ScreenConfig;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Bll.Model.ScreenConfig;
using Brireria.Base.Network.Http.Interface;
using Brireria.Core.Device.Control;
using brireria.Core.Device.Protocol;
using brireria.Core.Device.Model.Publish;

namespace Brireria.Bll.Device.Control
{
    public class ScreenControlService
    {
        /// <summary>
        /// 文件上传路径前缀
        /// </summary>
        public const string FILEPATHPRE = "/sdcard/nova/viplex_terminal/receive_card/";
        
        /// <summary>
        /// Created once when the type is first used; the constructor is private, so Instance is the
        /// only instance.
        /// </summary>
        private static readonly ScreenControlService _instance = new ScreenControlService();
        public static ScreenControlService Instance => _instance;

        private IScreenControlRepository? _screenControlRepository;
        private DeviceModel _deviceModel;

        ScreenControlService()
        {
            
        }

        /// <summary>
        /// A null device is ignored, and the previous device and repository are kept. Each non-null
        /// call builds a new DeviceControlRepositories and replaces the repository every later call
        /// uses.
        /// </summary>
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            if(deviceModel != null)
            {
                NLogHelper.LogInfo("配屏相关："+deviceModel.AliasName, "SetDeviceModel");
                _deviceModel = deviceModel;
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
                _screenControlRepository = deviceControlRepositories.ScreenControlRepository;
            }
        }

        /// <summary>
        /// 设置屏幕映射状态
        /// </summary>
        public void SetMappingStatus(bool state, Action<ResultData<object>> onResult)
        {
            var info = new MappingInfo
            {
                State = state
            };
            _screenControlRepository?.SetMappingStatus(info, onResult);
        }

        /// <summary>
        /// 获取屏幕管理器的端口连接状态
        /// </summary>
        public void GetLinkStates(Action<ResultData<System.Collections.Generic.List<PortLinkInfo>>> onResult)
        {
            _screenControlRepository?.GetLinkStates(onResult);
        }

        /// <summary>
        /// 获取屏体配置表信息
        /// </summary>
        public void GetScreenConfigInfo(Action<ResultData<ScreenConfigInfo>> onResult)
        {
            _screenControlRepository?.GetScreenConfigInfo(onResult);
        }

        /// <summary>
        /// 设置配屏系统的屏体配置表
        /// </summary>
        public void SetScreenConfigInfo(List<CabnietData> cabs, Action<ResultData<OverLoadInfo>> onResult, bool isCheckPortLoad = true)
        {
            var info = ConvertToScreenConfigInfo(cabs);
            // The flag is copied onto the converted info; callers that leave it out get true.
            info.IsCheckPortLoad = isCheckPortLoad;
            _screenControlRepository?.SetScreenConfigInfo(info, onResult);
        }

        /// <summary>
        /// cabs must not be null, since DistinctBy and the foreach need a list. Example: cabinets
        /// at LocationX/LocationY (0,0), (1,0), (0,1), (1,1) with PortIndex 0, 0, 1, 255 give
        /// XCount 2, YCount 2 and PortNumber 2. The last cabinet is still added to ScanInfos, but
        /// with PortIndex -1.
        /// </summary>
        private ScreenConfigInfo ConvertToScreenConfigInfo(List<CabnietData> cabs)
        {
            var info = new ScreenConfigInfo();
            var si = new ScreenInfo();
            // The counts are of distinct coordinate values, not the largest value, so LocationX
            // values 0 and 5 give XCount 2.
            int numX = cabs.DistinctBy(r => r.LocationX).Count();
            int numY = cabs.DistinctBy(r => r.LocationY).Count();
            si.XCount = numX;
            si.YCount = numY;
            // PortIndex values 254 and 255 are left out of the port count here and are written as
            // -1 in each ScanBoardInfo below.
            var portsCabs = cabs.FindAll(r=>r.PortIndex != 255 && r.PortIndex != 254).ToList();
            si.PortNumber = portsCabs.DistinctBy(r=>r.PortIndex).Count();

            foreach (var cab in cabs)
            {
                si.ScanInfos.Add(new ScanBoardInfo()
                {
                    ConnectIndex = cab.ConnectIndex,
                    ColIndex = cab.ColIndex,
                    RowIndex = cab.RowIndex,
                    Height = cab.Height,
                    Width = cab.Width,
                    PortIndex = cab.PortIndex != 254 && cab.PortIndex != 255 ? cab.PortIndex : -1,
                    X = cab.X,
                    Y = cab.Y,
                    XInPort = cab.XInPort,
                    YInPort = cab.YInPort
                });
            }

            info.ScreenAttributes.Add(si);
            return info;
        }

        /// <summary>
        /// 获取屏体最上面一行的第一个接收卡的信息
        /// </summary>
        public void GetFirstLinkScanBoardCardInfo(Action<ResultData<ScanBoardSize>> onResult)
        {
            _screenControlRepository?.GetFirstLinkScanBoardCardInfo(onResult);
        }

        /// <summary>
        /// 设置接收卡的备份端口
        /// </summary>
        public void SetBackupPortsInfo(BackupPortsInfo portsInfo, Action<ResultData<object>> onResult)
        {
            _screenControlRepository?.SetBackupPortsInfo(portsInfo, onResult);
        }

        /// <summary>
        /// 设置接收卡的端口配置信息
        /// </summary>
        public void SetPortConfigInfo(List<CabnietData> cabs, Action<ResultData<object>> onResult)
        {
            _screenControlRepository?.SetPortConfigInfo(ConvertToScreenConfigInfo(cabs), onResult);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        public void UploadFile(string fileName, string localFilePath, Action<ResultData<GatewayFilePath>> onResult)
        {
            // The remote path is the fixed prefix plus fileName, so "a.bin" is sent to
            // "/sdcard/nova/viplex_terminal/receive_card/a.bin". localFilePath is passed on
            // unchanged.
            _screenControlRepository?.UploadFile(localFilePath, FILEPATHPRE + fileName, onResult);
        }

        /// <summary>
        /// 设置接收卡的配屏文件
        /// </summary>
        public void SetConfigFileInfo(ScanBoardConfig configInfo, Action<ResultData<object>> onResult)
        {
            _screenControlRepository?.SetConfigFileInfo(configInfo, onResult);
        }
        
        /// <summary>
        /// 判断输入的屏幕分辨率跟当前的输出分辨率是否一致
        /// </summary>
        /// <param name="width">输入的屏幕分辨率宽</param>
        /// <param name="height">输入的屏幕分辨率高</param>
        public async Task<ResultData<ResolutionCheckStatus>> CheckResolutionStatus(int width, int height, List<CabnietData> cabs)
        {
            // The cabinets are converted before the repository is checked, so an empty list still
            // produces a ScreenInfo with zero counts.
            var config = ConvertToScreenConfigInfo(cabs);
            return await CheckResolutionStatusAsync(_screenControlRepository, width, height, config);
        }

        /// <summary>
        /// 通知网关配屏完成
        /// </summary>
        public void ReportScreenConfigFinished()
        {
            _screenControlRepository?.ReportScreenConfigFinished();
        }

        /// <summary>
        /// Wraps the repository's callback API in a TaskCompletionSource. Every completion uses a
        /// TrySet method, so whichever comes first wins, whether cancellation or the callback, and
        /// later attempts are ignored.
        /// </summary>
        private static Task<ResultData<ResolutionCheckStatus>> CheckResolutionStatusAsync(
            IScreenControlRepository? instance,
            int width,
            int height,
            ScreenConfigInfo configInf,
            CancellationToken cancellationToken = default)
        {
            if (instance is null)
            {
                // With no repository the task comes back already finished, carrying error code 4,
                // and nothing is thrown.
                return Task.FromResult(ResultData<ResolutionCheckStatus>.Error(4));
            }

            var tcs = new TaskCompletionSource<ResultData<ResolutionCheckStatus>>();
            cancellationToken.Register(() => tcs.TrySetCanceled());
            instance.CheckResolutionStatus(width, height, configInf, result =>
            {
                // A callback that arrives after cancellation cancels the task and drops the
                // result.
                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled();
                    return;
                }

                if (result is null)
                {
                    // A null result faults the task, so awaiting callers get the
                    // InvalidOperationException instead of a ResultData.
                    tcs.TrySetException(new InvalidOperationException("结果为空"));
                    return;
                }

                tcs.TrySetResult(result);
            });
            return tcs.Task;
        }

        /// <summary>
        /// 设置屏幕真实分辨率（点数总和）
        /// </summary>
        public void SetRealScreenResolution(int width, int height, Action<ResultData<object>> onResult)
        {
            _screenControlRepository?.SetRealScreenResolution(width, height, onResult);
        }

        /// <summary>
        /// 获取屏幕真实分辨率（点数总和）
        /// </summary>
        public void GetRealScreenResolution(Action<ResultData<ScreenSize>> onResult)
        {
            _screenControlRepository?.GetRealScreenResolution(onResult);
        }
    }
}
