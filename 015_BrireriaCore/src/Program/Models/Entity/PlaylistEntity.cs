/*
 * Database row for one program: descriptive metadata, canvas size as doubles, and the whole
 * program serialized as JSON text in PlaylistJson. The string Uuid is the primary key.
 * TotalDuration and JTProgramId start at -1, which marks rows saved before those values are known.
 */
using System.ComponentModel.DataAnnotations;
using Brireria.Core.Program.Model.Data;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity
{
    /// <summary>
    /// playlist 表：节目元信息与节目 JSON
    /// </summary>
    public class PlaylistEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }

        public string Name { get; set; }

        public string PickPolicy { get; set; }

        public string Thumbpath { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public string Desc { get; set; }

        public string RisplayScreen { get; set; }

        public string Series { get; set; }

        public string Equipment { get; set; }

        public ProgramType ProgramType { get; set; }

        /// <summary>
        /// 节目完整 JSON
        /// </summary>
        public string PlaylistJson { get; set; }

        /// <summary>
        /// 节目总时长（毫秒），-1 为待回填
        /// </summary>
        public long TotalDuration { get; set; } = -1;

        /// <summary>
        /// JT 节目号，非 JT 节目或待回填为 -1
        /// </summary>
        public int JTProgramId { get; set; } = -1;
    }
}
