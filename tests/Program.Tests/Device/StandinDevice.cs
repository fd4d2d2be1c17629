using Brireria.Bll.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using Device.Standin;
using Newtonsoft.Json.Linq;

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
        /// The device as the list holds it, logged in to the stand-in through the program's login
        /// (DeviceListService.ConnectAsync), which keeps its token and capabilities. Needs a DeviceDb.
        /// </summary>
        public static async Task<DeviceModel> LogInAsync(this DeviceStandin device, string sn)
        {
            DeviceManager.Instance.TryMarkDeviceIpNotSet(sn, 1, sn);
            DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var listed);
            (listed.IpAddress, listed.TerminalEntrancePortHttps, listed.TerminalEntrancePortWebSocket) = (DeviceStandin.IpAddress, device.HttpPort, device.WebSocketPort);
            if (await DeviceListService.Instance.ConnectAsync(false, device.Password, listed) is not ConnectSuccess)
            {
                throw new InvalidOperationException("login to the device stand-in failed");
            }

            return listed;
        }

        public static JToken Json(this DeviceRequest request) => JToken.Parse(request.Body);
    }
}
