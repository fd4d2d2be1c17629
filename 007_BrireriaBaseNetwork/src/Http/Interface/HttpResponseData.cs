/*
 * Generic response envelope holding a numeric code, optional data and a message, with factories
 * for error and data results.
 */
using Newtonsoft.Json;

namespace Brireria.Base.Network.Http.Interface;

[Serializable]
public class HttpResponseData<T>
{
    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("data")]
    public T? Data { get; set; }

    [JsonProperty("message")]
    public object? Message { get; set; }

    public static HttpResponseData<T> Error(int code, object? message = null)
    {
        return new HttpResponseData<T>
        {
            Code = code,
            Message = message
        };
    }

    public static HttpResponseData<T> Create(int code, T data, string message)
    {
        return new HttpResponseData<T>
        {
            Code = code,
            Data = data,
            Message = message
        };
    }

    /// <summary>
    /// Only code 200 counts as success; e.g. Error(513) reports false.
    /// </summary>
    public bool IsSuccess => Code == 200;
}
