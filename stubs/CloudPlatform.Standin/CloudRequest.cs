// Stand-in for the cloud platform (a host that is not rebuilt): one request as the stand-in received
// it, with the logical resource path already taken out of the route it came on.
namespace CloudPlatform.Standin;

public sealed class CloudRequest
{
    public string Method { get; init; } = "";

    /// <summary>Logical resource path, e.g. "v1/web-backend-service/evaluation/pc" (no leading slash).</summary>
    public string Path { get; init; } = "";

    /// <summary>Parameters that came with the path (from the calrano field or from the URL query).</summary>
    public IReadOnlyDictionary<string, string> Query { get; init; } = new Dictionary<string, string>();

    /// <summary>True when the request came on the {host}/apis route, false on the anonymous gateway route.</summary>
    public bool IsAuthenticated { get; init; }

    /// <summary>Request headers; names compare case-insensitively.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    /// <summary>Request body as text ("" when none).</summary>
    public string Body { get; init; } = "";

    public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : "";
}
