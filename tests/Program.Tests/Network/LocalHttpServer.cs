/*
 * Runs a loopback HttpListener for the network tests. The constructor picks a free port, starts
 * listening with up to ten tries, and then starts a background accept loop. That loop hands each
 * request to the handler on its own task and always closes the response afterwards. Dispose closes
 * the listener, which ends the loop. WriteAsync is a helper that handlers use to send a status, a
 * content type and a body.
 */
using System.Net;
using System.Net.Sockets;

namespace Program.Tests.Network
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 and a free port; every request goes to the given handler.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// The field is replaced on each retry in the constructor, so it always refers to the
        /// listener that was started.
        /// </summary>
        private HttpListener _listener;
        private readonly Func<HttpListenerContext, Task> _handler;

        public string BaseUrl { get; private set; }

        public LocalHttpServer(Func<HttpListenerContext, Task> handler)
        {
            _handler = handler;
            // The port from FreePort is released before HttpListener binds it, so another process
            // can take it in between. On HttpListenerException a new port is tried, and the tenth
            // failure is not caught and escapes the constructor.
            for (var attempt = 1; ; attempt++)
            {
                BaseUrl = $"http://127.0.0.1:{FreePort()}/";
                _listener = new HttpListener();
                _listener.Prefixes.Add(BaseUrl);
                try
                {
                    _listener.Start();
                    break;
                }
                catch (HttpListenerException) when (attempt < 10)
                {
                    CloseQuietly();
                }
            }
            // The loop is started and not awaited; it ends on its own once the listener is closed.
            _ = Task.Run(LoopAsync);
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the operating system choose a free port, which is read back
            // and released at once.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task LoopAsync()
        {
            // IsListening turns false after Dispose, which stops the loop between requests.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch
                {
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    return;
                }

                // Each request runs on its own task so a slow handler does not delay later
                // accepts. The merge test needs this so that its held request does not block the
                // server.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _handler(context);
                    }
                    catch
                    {
                        // the client went away
                    }
                    finally
                    {
                        // Closing the response sends it. Handlers that only write to OutputStream,
                        // such as the chunked one, depend on this close.
                        try { context.Response.Close(); } catch { }
                    }
                });
            }
        }

        public static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            // With ContentLength64 set, the body is sent with a Content-Length header rather than
            // chunked.
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }

        /// <summary>Closing can fail when another listener took the port meanwhile; the listener is gone either way.</summary>
        private void CloseQuietly()
        {
            try
            {
                _listener.Close();
            }
            catch (HttpListenerException)
            {
            }
        }

        public void Dispose()
        {
            CloseQuietly();
        }
    }
}
