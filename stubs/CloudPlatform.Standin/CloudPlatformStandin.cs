// Stand-in for the cloud platform (a host that is not rebuilt): a plain HTTP server on 127.0.0.1 that
// answers what the program sends through Base.CloudPlatform. No sign-in, licence or payment logic.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CloudPlatform.Standin;

/// <summary>
/// Two routes reach the same route table (method + logical path → handler):
/// - authenticated: {BaseUrl}apis?calrano=Base64(UTF-8("path[?k=v&amp;…]")), with the authorization header;
/// - anonymous gateway: {BaseUrl}path[?k=v&amp;…] (BaseUrl is what CommonUrl.DomainUrl points at).
/// Usage: <c>using var cloud = new CloudPlatformStandin();</c> (a free port; Program.cs starts it on <see cref="DefaultPort"/>), point the code at <see cref="BaseUrl"/>,
/// add routes with <see cref="Map"/>; every request is kept in <see cref="Requests"/>.
/// </summary>
public sealed partial class CloudPlatformStandin : IDisposable
{
    public const string FeedbackPath = "v1/web-backend-service/evaluation/pc";

    private HttpListener _listener;
    private readonly ConcurrentDictionary<string, Func<CloudRequest, CloudResponse>> _routes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<CloudRequest> _requests = new();

    /// <summary>"http://127.0.0.1:{port}/"</summary>
    public string BaseUrl { get; }

    /// <summary>The token the authenticated route accepts in the authorization header (after a refresh, the one it
    /// replaced too, until this one is first used).</summary>
    public string AccessToken { get; set; } = "standin-access-token";

    /// <summary>When true the feedback route answers 429.</summary>
    public bool FeedbackBusy { get; set; }

    public IReadOnlyCollection<CloudRequest> Requests => _requests.ToArray();

    /// <summary>The port the program's start (016_Main/Config/OtaUrl.json, ServerNodesUrl.json) points at.</summary>
    public const int DefaultPort = 17600;

    /// <summary>A port of 0 (tests) takes a free one.</summary>
    public CloudPlatformStandin(int listenPort = 0)
    {
        // A free port can be taken by another listener between the probe and Start: try again.
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, listenPort);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}/";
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

        Map("POST", FeedbackPath, _ => FeedbackBusy ? CloudResponse.Json(429, new { message = "busy" }) : CloudResponse.Ok(new { }));
        MapServices();

        _ = Task.Run(LoopAsync);
    }

    /// <summary>Adds or replaces the handler of a method and logical path (no leading slash).</summary>
    public void Map(string method, string path, Func<CloudRequest, CloudResponse> handler)
        => _routes[method + " " + path.Trim('/')] = handler;

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var response = Answer(context.Request);
            var bytes = response.Bytes ?? Encoding.UTF8.GetBytes(response.Body);
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        }
        catch
        {
            // the client went away
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
    }

    private CloudResponse Answer(HttpListenerRequest http)
    {
        string body;
        using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in http.Headers.AllKeys)
        {
            headers[name] = http.Headers[name] ?? "";
        }

        var raw = http.RawUrl ?? "/";
        var rawPath = raw.Split('?')[0].Trim('/');
        var rawQuery = raw.Contains('?') ? raw[(raw.IndexOf('?') + 1)..] : "";
        var authenticated = rawPath.Equals("apis", StringComparison.OrdinalIgnoreCase);

        // On the authenticated route the resource path travels in the calrano field, as
        // CloudApisRequest writes it: Base64 of the UTF-8 text "path?k=v&...".
        var logical = Uri.UnescapeDataString(rawPath) + (rawQuery.Length > 0 ? "?" + rawQuery : "");
        if (authenticated)
        {
            var calrano = ParseQuery(rawQuery).GetValueOrDefault("calrano", "");
            logical = Encoding.UTF8.GetString(Convert.FromBase64String(calrano));
        }

        var path = logical.Split('?')[0].Trim('/');
        var request = new CloudRequest
        {
            Method = http.HttpMethod,
            Path = path,
            Query = ParseQuery(logical.Contains('?') ? logical[(logical.IndexOf('?') + 1)..] : ""),
            IsAuthenticated = authenticated,
            Headers = headers,
            Body = body,
        };
        _requests.Enqueue(request);

        if (authenticated && !OpenPaths.Contains(path) && !IsValidToken(request.Header("authorization")))
        {
            return CloudResponse.Json(401, new { message = "unauthorized" });
        }

        // A route mapped as "a/b/*" answers every path under "a/b/" that has no exact route.
        var key = http.HttpMethod + " " + path;
        var probe = path;
        while (!_routes.ContainsKey(key) && probe.Contains('/'))
        {
            probe = probe[..probe.LastIndexOf('/')];
            key = http.HttpMethod + " " + probe + "/*";
        }

        return _routes.TryGetValue(key, out var handler)
            ? handler(request)
            : CloudResponse.Json(404, new { message = "not found" });
    }

    /// <summary>
    /// The current token is valid; so is the one it replaced, until the current one is first used (a
    /// request already on its way with the old token still goes through after a refresh).
    /// </summary>
    private bool IsValidToken(string token)
    {
        lock (_tokenGate)
        {
            if (token == AccessToken)
            {
                _previousAccessToken = null;
                return true;
            }

            return token != null && token == _previousAccessToken;
        }
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>();
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            var key = index < 0 ? pair : pair[..index];
            result[Uri.UnescapeDataString(key)] = index < 0 ? "" : Uri.UnescapeDataString(pair[(index + 1)..]);
        }

        return result;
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
