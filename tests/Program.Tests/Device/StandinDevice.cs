using Brireria.Bll.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Device
{
    /// <summary>DeviceModels pointing at the device stand-in on 127.0.0.1.</summary>
    internal static class StandinDevice
    {
        /// <summary>A device already logged in to the stand-in.</summary>
        public static DeviceModel Model(this DeviceStandin device, string sn) => new()
        {
            Sn = sn,
            IpAddress = DeviceStandin.IpAddress,
            TerminalEntrancePortHttps = device.HttpPort,
            TerminalEntrancePortWebSocket = device.WebSocketPort,
            Token = device.Token,
        };

        /// <summary>
        /// The device as the program holds it once the search has listed it (online, not logged in) and it is
        /// logged in through DeviceListService, the service the login page calls (with or without auto-login
        /// from then on). Needs a DeviceDb.
        /// </summary>
        public static DeviceModel LoggedIn(this DeviceStandin device, string sn, bool autoLogin = false)
        {
            DeviceManager.Instance.TryMarkDeviceIpNotSet(sn, 0, sn);
            DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(DeviceStatus.OnlineNotLogged));
            DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var model);
            (model.IpAddress, model.TerminalEntrancePortHttps, model.TerminalEntrancePortWebSocket) = (DeviceStandin.IpAddress, device.HttpPort, device.WebSocketPort);
            Assert.IsType<ConnectSuccess>(DeviceListService.Instance.Connect(autoLogin, device.Password, model));
            return model;
        }

        public static JToken Json(this DeviceRequest request) => JToken.Parse(request.Body);
    }
}
