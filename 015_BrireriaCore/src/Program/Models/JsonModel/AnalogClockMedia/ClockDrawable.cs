namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia
{
    /// <summary>
    /// 表盘背景或指针图片
    /// </summary>
    public class ClockDrawable
    {
        /// <summary>
        /// 图片文件名（JT 节目为完整路径）
        /// </summary>
        public string Drawable { get; set; }
    }
}
