namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// 某个播放单页面的 ai-resize 会话快照（切换页面后用于恢复显示）
    /// </summary>
    public sealed class AiResizeSessionSnapshot
    {
        public string PlaylistUuid { get; init; }

        public int SceneIndex { get; init; }

        public AiResizeSessionState State { get; init; }

        public int Percent { get; init; }

        public int StepIndex { get; init; }

        public AiResizeUiPhase Phase { get; init; }

        public string TaskId { get; init; }

        public DateTime StartedAtUtc { get; init; }

        public string ErrorCode { get; init; }

        public string ErrorMessage { get; init; }
    }
}
