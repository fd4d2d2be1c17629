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

        public static JToken Json(this DeviceRequest request) => JToken.Parse(request.Body);
    }
}
