namespace Brireria.Core.TaskCenter
{
    /// <summary>
    /// 任务中心按钮上的提示。以名称保存在偏好文件的 TaskCenter_Tip 中。
    /// </summary>
    public enum TaskCenterTipType
    {
        /// <summary>无提示</summary>
        GrayNone = 0,

        /// <summary>有新完成的任务</summary>
        GreenComplete = 1,

        /// <summary>有失败的任务</summary>
        RedError = 2,

        /// <summary>有未查看的失败任务（上次运行未完成的任务）</summary>
        UnRead_Failed = RedError
    }
}
