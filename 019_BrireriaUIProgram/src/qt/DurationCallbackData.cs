namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览回报的控件播放时长
    /// </summary>
    public class DurationCallbackData
    {
        /// <summary>
        /// 控件原生 id（或 uuid）
        /// </summary>
        public string Id { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// 毫秒
        /// </summary>
        public long Duration { get; set; }
    }
}
