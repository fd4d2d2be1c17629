using System.Net;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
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
        /// The device as the list holds it once the search has listed it (under the given name, or its SN) and
        /// stored it: known to DeviceManager at the given status, pointing at the stand-in. Needs a DeviceDb.
        /// </summary>
        public static DeviceModel Listed(this DeviceStandin device, string sn, DeviceStatus status, string name = null)
        {
            DeviceManager.Instance.TryMarkDeviceIpNotSet(sn, 1, name ?? sn);
            DeviceManager.Instance.UpdateDeviceStatusInfo(sn, new DeviceUpdateModel(status));
            DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var model);
            (model.IpAddress, model.TerminalEntrancePortHttps, model.TerminalEntrancePortWebSocket) = (DeviceStandin.IpAddress, device.HttpPort, device.WebSocketPort);
            DeviceManager.Instance.SaveDeviceModelBySn(sn);
            return model;
        }

        /// <summary>
        /// The listed device (online, not logged in) logged in through DeviceListService, the service the login
        /// page calls (with or without auto-login from then on). Needs a DeviceDb.
        /// </summary>
        public static DeviceModel LoggedIn(this DeviceStandin device, string sn, bool autoLogin = false, string name = null)
        {
            var model = device.Listed(sn, DeviceStatus.OnlineNotLogged, name);
            Assert.IsType<ConnectSuccess>(DeviceListService.Instance.Connect(autoLogin, device.Password, model));
            return model;
        }

        /// <summary>
        /// Searches (DeviceListService.SearchDevices) with the search packet sent to the given address until the
        /// tree lists the device; the tree it was listed in.
        /// </summary>
        public static async Task<TreeGroupItemModel> SearchUntilFound(IPEndPoint searchEndPoint, string sn)
        {
            var previous = DeviceListService.SearchEndPoint;
            DeviceListService.SearchEndPoint = searchEndPoint;
            var found = new TaskCompletionSource<TreeGroupItemModel>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                DeviceListService.Instance.SearchDevices(tree =>
                {
                    if (tree.Children.OfType<TreeDeviceItemModel>().Any(x => x.SN == sn))
                    {
                        found.TrySetResult(tree);
                    }
                });
                return await found.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            finally
            {
                DeviceListService.StopSearchDevices();
                DeviceListService.SearchEndPoint = previous;
            }
        }

        /// <summary>Waits (up to 10 s) until the condition holds.</summary>
        public static async Task WaitUntil(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                await Task.Delay(20);
            }
        }

        public static JToken Json(this DeviceRequest request) => JToken.Parse(request.Body);

        /// <summary>Waits (up to 10 s) for the answer a repository or service hands its callback.</summary>
        public static Task<ResultData<T>> Call<T>(Action<Action<ResultData<T>>> request) => Call<ResultData<T>>(request);

        /// <summary>Waits (up to 10 s) for the value a command hands its callback.</summary>
        public static Task<T> Call<T>(Action<Action<T>> request)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            request(r => done.TrySetResult(r));
            return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
