namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// 送 CBB 超规格裁决的节目信息，裁决结果以同一结构返回（OverSpec 为是否超规格）
    /// </summary>
    public class ProgramData
    {
        public string programUuid { get; set; }

        public string ProgramName { get; set; }

        public int programId { get; set; }

        /// <summary>
        /// 是否拼接（超长）屏节目
        /// </summary>
        public bool superScreen { get; set; }

        /// <summary>
        /// 设备型号
        /// </summary>
        public string ModelId { get; set; }

        /// <summary>
        /// 是否同步播放
        /// </summary>
        public bool synchrPlay { get; set; }

        /// <summary>
        /// 播放器消息标准版本，如 "V1.0"
        /// </summary>
        public string Version { get; set; }

        public string Platform { get; set; }

        public List<PageItem> PageItems { get; set; }

        public bool OverSpec { get; set; }
    }
}
