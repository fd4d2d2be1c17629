/*
 * Link row that joins one schedule to one program by their Uuid strings, with that pairing's play
 * constraint flattened into columns.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity
{
    /// <summary>
    /// Schedule2Playlist 表：排期与节目的关联及播放约束
    /// </summary>
    public class Schedule2PlaylistEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }

        public string ScheduleUuid { get; set; }

        public string PlaylistUuid { get; set; }

        public string ConstraintName { get; set; }

        public int ConstraintDuration { get; set; }

        public int ConstraintRepeatCount { get; set; }

        public int ConstraintPriority { get; set; }

        /// <summary>
        /// Start and end times are kept as text and are not parsed or checked here.
        /// </summary>
        public string ConstraintStartTime { get; set; }

        public string ConstraintEndTime { get; set; }

        /// <summary>
        /// Stored as one string, whereas the Constraints JSON model keeps cron expressions as a
        /// list.
        /// </summary>
        public string ConstraintCron { get; set; }

        /// <summary>
        /// 全天：1 是，0 否
        /// </summary>
        public int ConstraintIsCheckAllDay { get; set; }

        public string ConstraintRules { get; set; }

        public string ConstraintEditTag { get; set; }
    }
}
