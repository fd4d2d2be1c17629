namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 节目文件引用
    /// </summary>
    public class PlaylistRelation
    {
        public int PlaylistId { get; set; }

        /// <summary>
        /// 如 "playlist0.json"
        /// </summary>
        public string PlaylistSource { get; set; }
    }
}
