namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 节目 AI 页面状态汇总
    /// </summary>
    public sealed class AiProgramStatusDto
    {
        public AiProgramDotKind DotKind { get; init; }

        /// <summary>画面优化页分组；无计入页时为 null</summary>
        public AiStatusGroupDetail Beautify { get; init; }

        /// <summary>换 AI 图页分组；无计入页时为 null</summary>
        public AiStatusGroupDetail Resize { get; init; }
    }
}
