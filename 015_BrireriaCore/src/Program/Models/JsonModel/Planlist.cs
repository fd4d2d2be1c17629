/*
 * Entry manifest of a published package, where each list holds DesUnit entries for one kind of
 * protocol file or resource. All seven lists start empty, so callers can add to them without null
 * checks. Source and AiWaterMark stay null unless they are set.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 发布协议入口（planlist.json）：各协议文件与资源文件清单
    /// </summary>
    public class Planlist
    {
        public Source Source { get; set; }

        public string Name { get; set; }

        public List<DesUnit> PlayRelations { get; set; } = new List<DesUnit>();

        public List<DesUnit> PlaySolutions { get; set; } = new List<DesUnit>();

        public List<DesUnit> Playlists { get; set; } = new List<DesUnit>();

        public List<DesUnit> ScheduleConstraints { get; set; } = new List<DesUnit>();

        public List<DesUnit> Audiolists { get; set; } = new List<DesUnit>();

        /// <summary>
        /// 媒体资源文件
        /// </summary>
        public List<DesUnit> Resources { get; set; } = new List<DesUnit>();

        /// <summary>
        /// 页面缩略图
        /// </summary>
        public List<DesUnit> Thumbnails { get; set; } = new List<DesUnit>();

        [JsonProperty("aiWaterMark")]
        public AiWaterMarkConfig AiWaterMark { get; set; }
    }
}
