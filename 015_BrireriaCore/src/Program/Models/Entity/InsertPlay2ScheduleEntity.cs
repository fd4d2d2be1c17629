/*
 * Table row whose only declared column is its string Uuid primary key; any other columns come from
 * DBBaseEntity.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity
{
    /// <summary>
    /// InsertPlay2Schedule 表：插播与排期的关联
    /// </summary>
    public class InsertPlay2ScheduleEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }
    }
}
