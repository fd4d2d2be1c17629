namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// ai-resize 会话状态
    /// </summary>
    public enum AiResizeSessionState
    {
        Running,
        Succeeded,
        Failed,

        /// <summary>
        /// 结果已提示过用户
        /// </summary>
        Notified
    }
}
