namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 美化任务进度类型
    /// </summary>
    public enum AiBeautifyTaskProgressKind
    {
        Running,
        Downloading,
        Ready,
        Failed,
        Cancelled,
        Canceled = Cancelled,
    }
}
