namespace Brireria.Core.Program.Models.JsonModel.USBProgram
{
    /// <summary>
    /// U 盘命令文件中的一个节目
    /// </summary>
    public class ProgramInfo
    {
        public string Name { get; set; }

        public string Identifier { get; set; }

        /// <summary>
        /// 节目目录名（program 目录下）
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 节目大小（字节）
        /// </summary>
        public long Size { get; set; }

        public string ThumbnailName { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// 插入 U 盘时播放
        /// </summary>
        public bool IsPlay { get; set; }

        /// <summary>
        /// 导入设备（需密码）
        /// </summary>
        public bool IsImport { get; set; }

        /// <summary>
        /// 覆盖设备上的节目（拷贝模式）
        /// </summary>
        public bool IsOverride { get; set; }
    }
}
