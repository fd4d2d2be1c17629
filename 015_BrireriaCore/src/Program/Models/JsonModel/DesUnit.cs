namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 发布/导入的一个文件单元：协议 JSON（Protocol）或媒体文件（Url 为本地路径）
    /// </summary>
    public class DesUnit
    {
        public string Name { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// 本地文件路径
        /// </summary>
        public string Url { get; set; }

        public long? Size { get; set; }

        public string Md5 { get; set; }

        /// <summary>
        /// 媒体类型名（MediaTypeEnum 名称或 "Thumbnail"）
        /// </summary>
        public string Type { get; set; }

        public DesUnitType DesType { get; set; }

        /// <summary>
        /// 协议文件内容（JSON 文本）
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// 所属节目名
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// 是否为 AI 生成素材
        /// </summary>
        public bool AiGenerated { get; set; }

        /// <summary>
        /// md5 加文件后缀，即包内文件名，如 "abc.mp4"
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Md5Suffixes => Md5 + Path.GetExtension(FileName);
    }
}
