/*
 * Checks WebSocketManager against a local HttpListener that accepts WebSocket upgrades and records
 * each connection's path and token header. Registering a topic handler for a device makes the
 * manager connect to the address and port set on that device's model. Messages sent from the
 * listener side reach the matching handlers, and removing the last handler or a status change
 * closes the channel. The accept loop feeds _connections, which tests take from in arrival order,
 * and _clientClosed completes once a client's close has been answered.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Newtonsoft.Json;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Device
{
    [Collection(LocalDbCollection.Name)]
    public class WebSocketChannelTests : IDisposable
    {
        private sealed class NetState
        {
            /// <summary>
            /// The lower-case property name matches the networkType key in the JSON sent to the
            /// client.
            /// </summary>
            public int networkType { get; set; }
        }

        private readonly DeviceDb _db = new();
        private readonly HttpListener _listener = new();
        /// <summary>
        /// xUnit creates an instance for each test, so each test has its own port, listener,
        /// connection queue and close signal.
        /// </summary>
        private readonly int _port = Network.LocalHttpServer.FreePort();
        private readonly BlockingCollection<(WebSocket Socket, string Path, string Token)> _connections = new();
        /// <summary>
        /// Completes on the first client close that any connection answers; each test waits for
        /// only one close.
        /// </summary>
        private readonly TaskCompletionSource _clientClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WebSocketChannelTests()
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // The accept loop runs in the background for the life of the test.
            _ = Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the accept
            // loop.
            _listener.Close();
            _db.Dispose();
        }

        /// <summary>The device stand-in: accepts channels and answers the client's close.</summary>
        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }
                // Every request is accepted as a WebSocket upgrade, with no subprotocol offered.
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _connections.Add((socket, context.Request.Url!.AbsolutePath, context.Request.Headers["token"]));
                _ = Task.Run(async () =>
                {
                    var buffer = new byte[1024];
                    try
                    {
                        // Incoming data is read and discarded until the client sends Close. The
                        // close is then answered so that the client can finish its close
                        // handshake.
                        while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
                        {
                        }
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        _clientClosed.TrySetResult();
                    }
                    catch (WebSocketException)
                    {
                    }
                });
            }
        }

        private static Task Send(WebSocket socket, string json) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

        private (WebSocket Socket, string Path, string Token) NextConnection()
        {
            // Fails the test if no connection arrives within ten seconds.
            Assert.True(_connections.TryTake(out var connection, TimeSpan.FromSeconds(10)));
            return connection;
        }

        private static async Task WaitForState(string sn, WebSocketState state)
        {
            // Polls up to 100 times at 50 ms intervals, about five seconds in all, then asserts
            // the final state.
            for (var i = 0; i < 100 && WebSocketManager.Instance.GetWebSocketState(sn) != state; i++)
            {
                await Task.Delay(50);
            }
            Assert.Equal(state, WebSocketManager.Instance.GetWebSocketState(sn));
        }

        [Fact]
        public async Task TopicMessagesReachTheHandlersOfTheirDeviceAndTopic()
        {
            DeviceManager.Instance.TryMarkDeviceIpNotSet("SN-WS", 7, "Screen");
            // The test points the returned model at this listener with token tok-ws; the
            // connection checked below shows the manager uses those values.
            DeviceManager.Instance.QueryDeviceModelsBySn("SN-WS", out var device);
            (device.IpAddress, device.TerminalEntrancePortWebSocket, device.Token) = ("127.0.0.1", _port, "tok-ws");
            var received = new BlockingCollection<(string Topic, string Sn, NetState Data, string Tag)>();
            var manager = WebSocketManager.Instance;
            // Each handler decodes the payload as a WSMessage of NetState and tags the result, so
            // the test can tell which handler ran.
            Action<string, string, ReadOnlyMemory<byte>> Handler(string tag) => (topic, sn, data) =>
                received.Add((topic, sn, JsonConvert.DeserializeObject<WSMessage<NetState>>(Encoding.UTF8.GetString(data.Span)).GetData(), tag));

            manager.RegisterTopicHandler("SN-WS", MessageTopic.NetState, true, Handler("first"), "card");
            // registering again under the same tag replaces the handler
            manager.RegisterTopicHandler("SN-WS", MessageTopic.NetState, false, Handler("second"), "card");
            // A handler for another topic keeps the channel open but receives nothing here.
            manager.RegisterTopicHandler("SN-WS", MessageTopic.monitor_fan_speed, false, Handler("fan"), "card");

            // Registering the handlers opened this connection, which uses the WebSocket path and
            // sends the token in a token header.
            var connection = NextConnection();
            Assert.Equal(("/terminal/core/v1/websocket", "tok-ws"), (connection.Path, connection.Token));
            await WaitForState("SN-WS", WebSocketState.Open);
            await Send(connection.Socket, "{\"topic\":\"NetState\",\"data\":{\"networkType\":3}}");

            Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(10)));
            Assert.Equal(("NetState", "SN-WS", 3, "second"), (message.Topic, message.Sn, message.Data.networkType, message.Tag));
            // No second delivery within 300 ms shows that the replaced first handler no longer
            // runs.
            Assert.False(received.TryTake(out _, TimeSpan.FromMilliseconds(300)));

            // the channel stays while a handler is left, and closes with the last one
            manager.UnregisterTopicHandler("SN-WS", MessageTopic.NetState, "card");
            Assert.Equal(WebSocketState.Open, manager.GetWebSocketState("SN-WS"));
            manager.UnregisterTopicHandler("SN-WS", MessageTopic.monitor_fan_speed, "card");
            // The listener answers the manager's close, which completes _clientClosed.
            await _clientClosed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await WaitForState("SN-WS", WebSocketState.None);
        }

        [Fact]
        public async Task TheChannelFollowsTheDeviceLoginOnceBootstrapped()
        {
            // Bootstrapping links the channel to DeviceManager status updates, which the rest of
            // this test relies on.
            WebSocketChannelBootstrap.Initialize();
            DeviceManager.Instance.TryMarkDeviceIpNotSet("SN-WS2", 7, "Screen");
            DeviceManager.Instance.QueryDeviceModelsBySn("SN-WS2", out var device);
            (device.IpAddress, device.TerminalEntrancePortWebSocket) = ("127.0.0.1", _port);
            WebSocketManager.Instance.RegisterTopicHandler("SN-WS2", MessageTopic.TimeChanged, true, (_, _, _) => { }, "time");
            // The first connection is taken and dropped; only the fact that it opened matters
            // here.
            NextConnection();
            await WaitForState("SN-WS2", WebSocketState.Open);

            // going offline closes the channel; logging in again opens a new one with the new token
            DeviceManager.Instance.UpdateDeviceStatusInfo("SN-WS2", new DeviceUpdateModel(DeviceStatus.Offline));
            await _clientClosed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            DeviceManager.Instance.UpdateDeviceStatusInfo("SN-WS2", new DeviceUpdateModel(DeviceStatus.OnlineLogged, token: "tok-new"));
            // The reconnect sends the token given with the OnlineLogged update.
            Assert.Equal("tok-new", NextConnection().Token);
            await WaitForState("SN-WS2", WebSocketState.Open);

            // Removes the last handler for this device, which closes its channel, as the first
            // test shows.
            WebSocketManager.Instance.UnregisterTopicHandler("SN-WS2", MessageTopic.TimeChanged, "time");
        }
    }
}
