using System.Threading;
using System.Threading.Tasks;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// AI 优化任务服务
    /// 职责
    /// 1) 维护单进程内的 AI 优化任务队列
    /// 2) 按顺序异步执行优化流程
    /// 3) 更新数据库状态与素材指针
    /// 4) 调用 WebSocket 通知服务器与 UI 端
    /// </summary>
    public interface IAiBeautifyTaskService
    {
        #region event

        /// <summary>
        /// 任务进度变更
        /// </summary>
        public event System.Action<AiBeautifyTaskProgressEvent>? ProgressChanged;

        #endregion event

        #region interface function

        /// <summary>
        /// 提交任务
        /// </summary>
        Task SubmitAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// 从数据库恢复并继续
        /// </summary>
        Task<bool> ResumeByTaskIdAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// 当前进程是否已持有该任务（用于避免重复恢复与重试）
        /// </summary>
        bool IsRunningInProcess(string playListUuid, string pageUuid);

        /// <summary>
        /// 重试本地化（服务器通知本地化接口）
        /// </summary>
        Task<bool> RetryLocalizeAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);

        /// <summary>
        /// 取消任务
        /// </summary>
        Task CancelAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);
        #endregion interface function
    }
}
