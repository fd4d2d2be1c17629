/*
 * Init-only result of one status query: numeric status, Polotno JSON when present, and error code.
 */
namespace Brireria.Core.TemplateAi
{
    /// <summary>
    /// AIGC 作业状态查询单帧结果。
    /// </summary>
    public sealed class AiResizeStatusSnapshot
    {
        public int Status { get; init; }

        public string? PolotnoJsonText { get; init; }

        public string? ErrorCode { get; init; }
    }
}
