using Brireria.BLL.Cloud.AiResize.Models;
using Brireria.Core.Program.Model.Data;

namespace Brireria.BLL.Cloud.AiResize
{
    /// <summary>
    /// ai-resize（改尺寸）任务：提交、等待、恢复、取消与页面会话查询。
    /// </summary>
    public interface IAiResizeService
    {
        /// <summary>
        /// 会话 key：播放单 uuid + "|" + 页面序号
        /// </summary>
        static string MakeSessionKey(string playlistUuid, int sceneIndex) => (playlistUuid ?? string.Empty) + "|" + sceneIndex;

        AiResizeSessionSnapshot TryGetSession(string playlistUuid, int sceneIndex);

        AiResizePersistedRunning TryGetPersistedRunning(string playlistUuid, string pageUuid);

        AiResizePersistedRunning TryGetAnyPersistedRunning(string playlistUuid);

        AiResizePersistedUnread TryGetPersistedUnread(string playlistUuid, string pageUuid);

        void AcknowledgeSession(string playlistUuid, int sceneIndex, string pageUuid = null);

        Task<AiResizeServiceResult> RunAsync(string playlistUuid, int sceneIndex, PlayListData playList, string polotnoJsonText,
            int targetWidth, int targetHeight, IProgress<AiResizeUiProgress> progress = null, CancellationToken cancellationToken = default);

        Task<AiResizeServiceResult> ResumeAsync(string playlistUuid, int sceneIndex, PlayListData playList, string pageUuid, string taskId,
            int targetWidth, int targetHeight, IProgress<AiResizeUiProgress> progress = null, CancellationToken cancellationToken = default);

        Task<AiResizeServiceResult> RetryApplyAsync(string playlistUuid, int sceneIndex, PlayListData playList, string polotnoJsonText,
            int targetWidth, int targetHeight, IProgress<AiResizeUiProgress> progress = null, CancellationToken cancellationToken = default);

        Task RequestCancelAsync(string playlistUuid, int sceneIndex, string taskIdHint = null);
    }
}
