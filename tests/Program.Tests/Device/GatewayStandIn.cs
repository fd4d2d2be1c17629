using System.Collections.Concurrent;
using System.Net;
using System.Text;
using brireria.Core.Device.Model.Device;
using Newtonsoft.Json.Linq;
using Program.Tests.Network;

namespace Program.Tests.Device
{
    /// <summary>
    /// A minimal device gateway on 127.0.0.1: each "METHOD /path" answers with a status and JSON body from
    /// its route; unknown routes get 404. Every request is recorded.
    /// </summary>
    internal sealed class GatewayStandIn : IDisposable
    {
        internal sealed record Request(string Method, string Path, string Query, string Token, string Body)
        {
            public JToken Json => string.IsNullOrEmpty(Body) ? null : JToken.Parse(Body);
        }

        private readonly ConcurrentDictionary<string, Func<Request, (int Status, string Json)>> _routes = new();
        private readonly ConcurrentDictionary<string, byte[]> _files = new();
        private readonly LocalHttpServer _server;

        public ConcurrentQueue<Request> Requests { get; } = new();

        public GatewayStandIn()
        {
            _server = new LocalHttpServer(HandleAsync);
            Port = new Uri(_server.BaseUrl).Port;
        }

        public int Port { get; }

        public DeviceModel Device(string sn) => new() { Sn = sn, IpAddress = "127.0.0.1", TerminalEntrancePortHttps = Port };

        public void Map(string method, string path, Func<Request, (int, string)> answer) => _routes[method + " " + path] = answer;

        public void Map(string method, string path, int status, string json) => Map(method, path, _ => (status, json));

        /// <summary>A device file served at its path.</summary>
        public void MapFile(string path, byte[] content) => _files[path] = content;

        public Request[] For(string path) => Requests.Where(r => r.Path == path).ToArray();

        private async Task HandleAsync(HttpListenerContext context)
        {
            var body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Url.Query,
                context.Request.Headers["token"], body);
            Requests.Enqueue(request);
            if (request.Method == "GET" && _files.TryGetValue(request.Path, out var file))
            {
                await LocalHttpServer.WriteAsync(context.Response, 200, "application/octet-stream", file);
                return;
            }
            if (!_routes.TryGetValue(request.Method + " " + request.Path, out var answer))
            {
                await LocalHttpServer.WriteAsync(context.Response, 404, "application/json", Encoding.UTF8.GetBytes("{\"message\":\"not found\"}"));
                return;
            }

            var (status, json) = answer(request);
            if (status < 0)
            {
                // drop the connection without an answer
                context.Response.Abort();
                return;
            }
            await LocalHttpServer.WriteAsync(context.Response, status, "application/json", Encoding.UTF8.GetBytes(json ?? ""));
        }

        public void Dispose() => _server.Dispose();
    }
}
