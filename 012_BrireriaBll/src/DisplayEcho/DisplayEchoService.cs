/*
 * Forwards display echo requests (enable flag, state and config, start, stop, screenshot,
 * screenshot stream) to a repository built for the device behind a selected tree item. The
 * constructor and SetDeviceModel bind the device model and repository only when the item is a
 * TreeDeviceItemModel. Every operation goes through a null-conditional call, so until a device
 * item has been bound, each call does nothing and its onResult callback is never invoked.
 */
using System;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.DisplayEcho.Model;
using brireria.Core.Device.Control.DisplayEcho;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Bll.DisplayEcho
{
    public class DisplayEchoService
    {
        private brireria.Core.Device.Model.Device.DeviceModel _deviceModel;
        private IDisplayEchoRepository _displayEchoRepository;

        /// <summary>
        /// A non-device item leaves both fields null, so every later call is skipped silently.
        /// </summary>
        public DisplayEchoService(TreeItemModel treeItemModel)
        {
            if (treeItemModel is TreeDeviceItemModel deviceItem)
            {
                this._deviceModel = deviceItem.DeviceModel;
                _displayEchoRepository = new DisplayEchoRepository(_deviceModel);
            }
        }

        /// <summary>
        /// Each call builds a fresh repository; a non-device item keeps the previously bound device
        /// and repository unchanged.
        /// </summary>
        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            if (treeItemModel is TreeDeviceItemModel deviceItem)
            {
                this._deviceModel = deviceItem.DeviceModel;
                _displayEchoRepository = new DisplayEchoRepository(_deviceModel);
            }
        }

        public void GetDisplayEchoEnabledAsync(Action<ResultData<DisplayEchoEnableData>>? onResult)
        {
            // Results arrive only through onResult; the method returns before the repository
            // answers, whatever its name says.
            _displayEchoRepository?.GetDisplayEchoEnabled(onResult);
        }

        public void SetDisplayEchoEnabledAsync(DisplayEchoEnableData data, Action<ResultData<DisplayEchoResult>>? onResult)
        {
            _displayEchoRepository?.SetDisplayEchoEnabled(data, onResult);
        }

        public void GetDisplayEchoSatteAndConfig(Action<ResultData<DisplayEchoStateAndConfigData>>? onResult)
        {
            _displayEchoRepository?.GetDisplayEchoSatteAndConfig(onResult);
        }

        public void StartDisplayEcho(BaseDisplayEchoConfigData configData, Action<ResultData<DisplayEchoResult>>? onResult)
        {
            _displayEchoRepository?.StartDisplayEcho(configData, onResult);
        }

        public void StopDisplayEcho(StopDisplayEchoData stopData, Action<ResultData<DisplayEchoResult>>? onResult)
        {
            _displayEchoRepository?.StopDisplayEcho(stopData, onResult);
        }

        public void GetScreenShot(ScreenShotRequestData requestData, Action<ResultData<ScreenShotResultData>>? onResult)
        {
            _displayEchoRepository?.GetScreenShot(requestData, onResult);
        }

        /// <summary>
        /// Unlike the other callbacks, onResult is non-nullable here and receives a possibly null
        /// byte array.
        /// </summary>
        public void GetScreenShotStreamAsync(string path, Action<byte[]?> onResult)
        {
            _displayEchoRepository?.GetScreenShotStreamAsync(path, onResult);
        }
    }
}
