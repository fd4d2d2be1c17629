// Plain stand-in for the LED controller (a device/host that is not rebuilt): one gateway request as
// the stand-in received it.
using System.Text;

namespace Device.Standin;

public sealed class DeviceRequest
{
    public string Method { get; init; } = "";

    /// <summary>URL path, e.g. "/terminal/core/v1/login".</summary>
    public string Path { get; init; } = "";

    /// <summary>Raw query as sent, with its leading '?' ("" when none).</summary>
    public string Query { get; init; } = "";

    /// <summary>The "token" header ("" when none).</summary>
    public string Token { get; init; } = "";

    public byte[] Content { get; init; } = Array.Empty<byte>();

    /// <summary>The body as UTF-8 text.</summary>
    public string Body => Encoding.UTF8.GetString(Content);

    /// <summary>A query parameter, URL-decoded ("" when absent).</summary>
    public string QueryValue(string name)
    {
        foreach (var pair in Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            if (index > 0 && Uri.UnescapeDataString(pair[..index]) == name)
            {
                return Uri.UnescapeDataString(pair[(index + 1)..].Replace('+', ' '));
            }
        }

        return "";
    }
}
