// Plain stand-in for the LED controller (a device/host that is not rebuilt): the answer a gateway
// route gives.
using System.Text;
using System.Text.Json;

namespace Device.Standin;

public sealed class DeviceResponse
{
    public int Status { get; init; } = 200;

    public string ContentType { get; init; } = "application/json";

    public byte[] Content { get; init; } = Array.Empty<byte>();

    /// <summary>A JSON text as it stands (null or "": an empty body).</summary>
    public static DeviceResponse Raw(int status, string json) => new() { Status = status, Content = Encoding.UTF8.GetBytes(json ?? "") };

    /// <summary>JSON body from an object; property names are written as given (use the wire names).</summary>
    public static DeviceResponse Json(int status, object body) => Raw(status, JsonSerializer.Serialize(body));

    public static DeviceResponse Ok(object body) => Json(200, body);

    public static DeviceResponse File(byte[] content) => new() { ContentType = "application/octet-stream", Content = content };

    public static DeviceResponse NotFound() => Json(404, new { message = "not found" });
}
