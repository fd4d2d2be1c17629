namespace Brireria.BLL.Cloud.AiResize.Models
{
    /// <summary>
    /// 上报给界面的进度：百分比、当前步骤（0..3）、说明与阶段
    /// </summary>
    public readonly record struct AiResizeUiProgress(int Percent, int StepIndex, string Message, AiResizeUiPhase Phase);
}
