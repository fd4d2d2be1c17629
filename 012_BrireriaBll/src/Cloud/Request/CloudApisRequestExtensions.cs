using Brireria.Base.CloudPlatform;
using Brireria.Base.Network.Http.Interface;

namespace Brireria.BLL.Cloud.Request
{
    /// <summary>
    /// The query and the body under the names some callers give them (query / queryParam, data / body),
    /// handed on to the request's parameters and content.
    /// </summary>
    internal static class CloudApisRequestExtensions
    {
        public static Task<HttpResponseData<T?>> GetAsync<T>(this ICloudApisRequest request, string resourcePath,
            Dictionary<string, object>? query = null, Dictionary<string, object>? queryParam = null)
            => request.GetAsync<T>(resourcePath, parameters: query ?? queryParam);

        public static Task<HttpResponseData<T?>> PostAsync<T>(this ICloudApisRequest request, string resourcePath,
            object? data = null, object? body = null)
            => request.PostAsync<T>(resourcePath, content: data ?? body);

        public static Task<HttpResponseData<T?>> PutAsync<T>(this ICloudApisRequest request, string resourcePath,
            object? data = null, object? body = null)
            => request.PutAsync<T>(resourcePath, content: data ?? body);

        public static Task<HttpResponseData<T?>> DeleteAsync<T>(this ICloudApisRequest request, string resourcePath,
            object? data = null, object? body = null)
            => request.DeleteAsync<T>(resourcePath, content: data ?? body);
    }
}
