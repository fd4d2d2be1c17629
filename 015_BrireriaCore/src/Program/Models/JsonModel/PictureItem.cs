namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 图片组中的一张图片
    /// </summary>
    public class PictureItem
    {
        public int Id { get; set; }

        public bool IsEnable { get; set; }

        /// <summary>
        /// 包内文件名（md5 + 后缀）
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// 本地图片路径
        /// </summary>
        public string OriginalDataSource { get; set; }

        /// <summary>
        /// 停留时长（毫秒）
        /// </summary>
        public long Duration { get; set; }

        public Animation InAnimation { get; set; }
    }
}
