/*
 * Wraps the AI beautify cloud endpoints. Each public method builds a path or JSON body, sends it
 * through the injected invoker via SendAsync, and parses the returned body. SendAsync turns
 * exceptions, non-OK status codes and bodies carrying a business error code into an
 * AiCommonErrorDto. Callers therefore receive parsed data only when no error is returned, while
 * cancellation still propagates as an exception.
 */
using System.Text.Json;
using Brireria.Base.Log;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// AI 美化云端资源访问：经 <see cref="AiCommonHttpInvoker"/> 发请求，解析结果与业务错误码。
/// </summary>
public sealed class AiCommonGateway
{
    private const string BeautifyPath = "v1/web-backend-service/aigc/beautify";
    private const string BeautifyStylesPath = "v1/web-backend-service/aigc/beautify/styles";
    private const string HistoryStatusPath = "v1/web-backend-service/aigc/history/status";
    private const string HistoryPath = "v1/web-backend-service/aigc/history";

    /// <summary>
    /// Delegate that performs the HTTP call; it is required, so the constructor rejects null.
    /// </summary>
    private readonly AiCommonHttpInvoker _invoker;

    public AiCommonGateway(AiCommonHttpInvoker invoker)
    {
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
    }

    /// <summary>查询任务状态；记录不存在时两者皆为 null。</summary>
    public async Task<(AiCommonHistoryRecord? Record, AiCommonErrorDto? Error)> GetHistoryStatusAsync(
        long historyId,
        CancellationToken cancellationToken = default)
    {
        // The status endpoint takes an ids query, and a single id is sent.
        var (body, error) = await SendAsync(
            AiCommonHttpMethod.Get, $"{HistoryStatusPath}?ids={historyId}", null, cancellationToken).ConfigureAwait(false);
        if (error is not null)
            return (null, error);
        return (AiCommonResponseParser.TryParseHistoryStatusFirst(body, historyId), null);
    }

    /// <summary>提交美化任务，成功时 Record.Id 为 historyId。</summary>
    public async Task<AiCommonHistoryWaitResult> SubmitBeautifyAsync(
        string resourceJson,
        string timeZone,
        string? styleId,
        string? compositionId,
        string? prompt,
        CancellationToken cancellationToken = default)
    {
        // Null optional values stay in the dictionary, and System.Text.Json writes them as JSON
        // null rather than leaving the keys out.
        var json = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["polotnoJsonText"] = resourceJson,
            ["timezone"] = timeZone,
            ["styleId"] = styleId,
            ["compositionId"] = compositionId,
            ["prompt"] = prompt,
        });
        var (body, error) = await SendAsync(AiCommonHttpMethod.Post, BeautifyPath, json, cancellationToken).ConfigureAwait(false);
        if (error is not null)
            return new AiCommonHistoryWaitResult { Error = error };

        var record = AiCommonResponseParser.TryParseHistoryRecord(body);
        // A successful reply whose body has no parsable record still becomes an error, built with
        // status 200 and the raw body.
        return record is null
            ? new AiCommonHistoryWaitResult { Error = AiCommonResponseParser.ToErrorDto(200, body) }
            : new AiCommonHistoryWaitResult { Record = record };
    }

    /// <summary>删除（取消）云端任务；成功返回 null。</summary>
    public async Task<AiCommonErrorDto?> DeleteHistoryAsync(long historyId, CancellationToken cancellationToken = default)
    {
        // The response body is discarded; only the error matters.
        var (_, error) = await SendAsync(
            AiCommonHttpMethod.Delete, $"{HistoryPath}/{historyId}", null, cancellationToken).ConfigureAwait(false);
        return error;
    }

    /// <summary>拉取美化风格 / 构图清单。</summary>
    public async Task<(IReadOnlyList<AiCommonBeautifyStyleItem> Data, AiCommonErrorDto? Error)> GetBeautifyStylesAsync(
        CancellationToken cancellationToken = default)
    {
        var (body, error) = await SendAsync(AiCommonHttpMethod.Get, BeautifyStylesPath, null, cancellationToken).ConfigureAwait(false);
        // On error, Data is an empty array rather than null, so callers can enumerate it without a
        // null check.
        if (error is not null)
            return (Array.Empty<AiCommonBeautifyStyleItem>(), error);
        return (AiCommonResponseParser.ParseBeautifyStyles(body), null);
    }

    /// <summary>
    /// 传输失败（非 200、异常）或响应含业务 error 时返回错误；取消照常抛出。
    /// </summary>
    private async Task<(string? Body, AiCommonErrorDto? Error)> SendAsync(
        AiCommonHttpMethod method,
        string resourcePath,
        string? jsonBody,
        CancellationToken cancellationToken)
    {
        AiCommonRawHttpResult raw;
        try
        {
            // The invoker is a delegate called directly; any exception except cancellation is
            // logged and mapped instead of rethrown.
            raw = await _invoker(method, resourcePath, jsonBody, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation by the token is not turned into an error result.
            throw;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AiBeautify, $"【AiBeautify】Gateway {method} {resourcePath} exception", ex);
            // The exception message goes into the mapped error.
            return (null, AiCommonErrorPolicy.Map(-999, ex.Message));
        }

        // A successful transport status is not enough: a body carrying a business error code also
        // becomes an error, built from the same status and body.
        if (!AiCommonResponseParser.IsTransportOk(raw.StatusCode)
            || AiCommonResponseParser.TryExtractBusinessErrorCode(raw.Body) is not null)
        {
            var error = AiCommonResponseParser.ToErrorDto(raw.StatusCode, raw.Body);
            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】Gateway {method} {resourcePath} http={raw.StatusCode} code={error.Code}");
            return (null, error);
        }

        return (raw.Body, null);
    }
}
