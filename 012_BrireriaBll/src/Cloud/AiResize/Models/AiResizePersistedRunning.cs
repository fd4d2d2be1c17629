namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// 库中记录的进行中 ai-resize 任务（重启后用于恢复）
    /// </summary>
    public sealed class AiResizePersistedRunning
    {
        public string PlaylistUuid { get; init; }

        public string PageUuid { get; init; }

        public string TaskId { get; init; }
    }
}
