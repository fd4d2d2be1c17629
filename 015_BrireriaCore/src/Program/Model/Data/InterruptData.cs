namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 插播设置
    /// </summary>
    public class InterruptData
    {
        /// <summary>
        /// 插播方式
        /// </summary>
        public SpotsType SpotsType { get; set; }

        /// <summary>
        /// 定时插播的开始时间（当天零点起的秒数）
        /// </summary>
        public double StarTime { get; set; }

        /// <summary>
        /// 播放时长（秒）
        /// </summary>
        public double PlayTime { get; set; }

        /// <summary>
        /// 插播任务的背景色
        /// </summary>
        public string SenceBackgroundColor { get; set; }
    }
}
