/*
 * Sends one AI beautify HTTP request through a platform node with CloudApisRequest and returns
 * only the status code and a compact JSON body string. A blank host returns at once with local
 * code 512 and makes no network call. The JSON body string is turned into an object when it
 * parses, and otherwise is sent as the raw string. The method picks the verb, and an unsupported
 * method also yields 512. Cancellation is checked once on entry and then passed to the request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.CloudPlatform;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Interface;
using Brireria.Core.AiCommon.Api;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.AiBeautify.Api;

/// <summary>经平台节点发送 AI 去痕 HTTP 请求，返回原始状态码与响应体。</summary>
public static class AiBeautifyCloudApisTransport
{
    /// <summary>
    /// Status code for failures produced locally instead of by the server: a blank host or an
    /// unsupported method.
    /// </summary>
    private const int LocalFailureStatusCode = 512;

    public static async Task<AiCommonRawHttpResult> InvokeAsync(string platformHost, string domain, AiCommonHttpMethod method,
        string resourcePath, string jsonBody, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(platformHost))
        {
            NLogHelper.LogInfo(LogModuleType.Client, "【AiBeautify】HTTP no platformHost path=" + resourcePath);
            return new AiCommonRawHttpResult { StatusCode = LocalFailureStatusCode, Body = null };
        }

        // Stays null when jsonBody is blank, so the request gets no body argument.
        object body = null;
        if (!string.IsNullOrWhiteSpace(jsonBody))
        {
            try
            {
                body = JsonConvert.DeserializeObject(jsonBody);
            }
            catch (JsonException ex)
            {
                NLogHelper.LogInfo(LogModuleType.Client, "【AiBeautify】HTTP body deserialize failed path=" + resourcePath + ": " + ex.Message);
                // Text that is not valid JSON is still sent, as the plain string.
                body = jsonBody;
            }
        }

        // The host is trimmed, and a null domain becomes an empty string.
        ICloudApisRequest request = CloudApisRequest.ForPlatformNode(platformHost.Trim(), domain ?? string.Empty, null, null);
        HttpResponseData<JToken> response;
        switch (method)
        {
            case AiCommonHttpMethod.Get:
                response = await request.GetAsync<JToken>(resourcePath, null, null, body, null, cancellationToken).ConfigureAwait(false);
                break;
            case AiCommonHttpMethod.Post:
                response = await request.PostAsync<JToken>(resourcePath, null, null, body, null, cancellationToken).ConfigureAwait(false);
                break;
            case AiCommonHttpMethod.Put:
                response = await request.PutAsync<JToken>(resourcePath, null, null, body, null, cancellationToken).ConfigureAwait(false);
                break;
            case AiCommonHttpMethod.Delete:
                response = await request.DeleteAsync<JToken>(resourcePath, null, null, body, null, cancellationToken).ConfigureAwait(false);
                break;
            default:
                response = HttpResponseData<JToken>.Error(LocalFailureStatusCode, "UnsupportedMethod");
                break;
        }

        NLogHelper.LogDebug(LogModuleType.Client, $"【AiBeautify】HTTP {method} path={resourcePath} status={response.Code}");
        // A reply with no Data gives a null Body, and otherwise the JSON is written on one line
        // without indentation.
        return new AiCommonRawHttpResult { StatusCode = response.Code, Body = response.Data?.ToString(Formatting.None) };
    }
}
