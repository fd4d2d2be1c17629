// Stand-in for the cloud platform (a host that is not rebuilt): the answer a route gives.
using System.Text.Json;

namespace CloudPlatform.Standin;

public sealed class CloudResponse
{
    public int Status { get; init; } = 200;

    public string Body { get; init; } = "{}";

    public string ContentType { get; init; } = "application/json";

    /// <summary>Bytes sent instead of Body (a file served as it is).</summary>
    public byte[] Bytes { get; init; }

    /// <summary>JSON body from an object; property names are written as given (use the wire names).</summary>
    public static CloudResponse Json(int status, object body) => new() { Status = status, Body = JsonSerializer.Serialize(body) };

    public static CloudResponse Ok(object body) => Json(200, body);
}
