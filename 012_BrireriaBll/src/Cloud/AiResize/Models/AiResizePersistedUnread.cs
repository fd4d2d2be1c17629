namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// 库中未读的 ai-resize 结果提示
    /// </summary>
    public sealed class AiResizePersistedUnread
    {
        public string PlaylistUuid { get; init; }

        public string PageUuid { get; init; }

        public bool Succeeded { get; init; }
    }
}
