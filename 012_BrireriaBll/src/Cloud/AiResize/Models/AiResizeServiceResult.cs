namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// ai-resize 任务结果；导入或保存失败时带回结果 JSON，供不重跑云端任务的重试使用
    /// </summary>
    public sealed class AiResizeServiceResult
    {
        public bool IsSuccess { get; private init; }

        public string ErrorCode { get; private init; }

        public string ErrorMessage { get; private init; }

        public string ResultPolotnoJsonForRetry { get; private init; }

        public static AiResizeServiceResult Ok() => new() { IsSuccess = true };

        public static AiResizeServiceResult Fail(string errorCode, string errorMessage = null, string resultPolotnoJsonForRetry = null) =>
            new() { ErrorCode = errorCode, ErrorMessage = errorMessage, ResultPolotnoJsonForRetry = resultPolotnoJsonForRetry };
    }
}
