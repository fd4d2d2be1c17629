/*
 * Schedule table row: a name, canvas size as doubles, file size as a long, and the target device
 * serial, series and equipment, keyed by a string Uuid.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity
{
    /// <summary>
    /// schedule 表
    /// </summary>
    public class ScheduleEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }

        public string Name { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public long FileSize { get; set; }

        public string DeviceSn { get; set; }

        public string Series { get; set; }

        public string Equipment { get; set; }

        public string Remark { get; set; }
    }
}
