using Brireria.BLL.Cloud.Login.Services;
using Brireria.BLL.Cloud.Request;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.TemplateAi;

namespace Brireria.BLL.Cloud.AiResize
{
    /// <summary>
    /// ai-resize 任务状态：经 AiCommonGateway 查询 aigc/history/status?ids={id}，取该任务的状态、
    /// 结果 JSON 与错误码。未登录、id 非数字或查询失败时返回 null（等待方下一轮再查）。
    /// </summary>
    public sealed class AiResizeStatusQuery : AbsCloudService, IAiResizeStatusQuery
    {
        public async Task<AiResizeStatusSnapshot> QueryStatusAsync(string aigcId, CancellationToken cancellationToken)
        {
            var serverNode = await GetCurrentServerNodeAsync().ConfigureAwait(false);
            if (serverNode == null || !long.TryParse(aigcId, out var id))
            {
                return null;
            }

            // Only the status GET goes through this gateway.
            var api = CloudPlatformClient.ForNode(serverNode);
            var gateway = new AiCommonGateway(async (_, resourcePath, _, ct) =>
            {
                var response = await api.GetAsync<object>(resourcePath, cancellationToken: ct).ConfigureAwait(false);
                return new AiCommonRawHttpResult { StatusCode = response.Code, Body = response.Data?.ToString() ?? string.Empty };
            });
            var (record, _) = await gateway.GetHistoryStatusAsync(id, cancellationToken).ConfigureAwait(false);
            return record == null
                ? null
                : new AiResizeStatusSnapshot { Status = record.Status, PolotnoJsonText = record.ResultData, ErrorCode = record.ErrorCode?.ToString() };
        }
    }
}
