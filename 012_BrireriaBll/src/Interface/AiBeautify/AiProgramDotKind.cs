namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 节目图标右上角 AI 状态小圆点
    /// </summary>
    public enum AiProgramDotKind
    {
        None,
        BeautifyRunning,
        ResizeRunning,
        BeautifyFailed,
        ResizeFailed,
        BeautifySucceeded,
        ResizeSucceeded,
        Blue,
        Wait,
    }
}
