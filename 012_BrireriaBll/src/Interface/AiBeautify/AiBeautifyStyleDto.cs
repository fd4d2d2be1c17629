namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 美化风格 / 构图选项
    /// </summary>
    public sealed class AiBeautifyStyleDto
    {
        public string Id { get; init; }

        public string IconUrl { get; init; }

        /// <summary>按当前语言解析后的显示名</summary>
        public string DisplayName { get; init; }
    }
}
