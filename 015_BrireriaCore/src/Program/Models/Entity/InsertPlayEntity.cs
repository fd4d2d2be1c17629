/*
 * Row of the InsertPlay table whose only declared column is its string primary key.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity
{
    /// <summary>
    /// InsertPlay 表：插播
    /// </summary>
    public class InsertPlayEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }
    }
}
