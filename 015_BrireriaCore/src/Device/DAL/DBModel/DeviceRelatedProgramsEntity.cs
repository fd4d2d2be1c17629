using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Device.DAL.DBModel
{
    /// <summary>
    /// DeviceRelatedPrograms 表：设备当前关联（正在编辑）的节目，每台设备一行
    /// </summary>
    public class DeviceRelatedProgramsEntity : DBBaseEntity
    {
        [Key]
        public string Sn { get; set; }

        /// <summary>
        /// 关联节目的 Uuid
        /// </summary>
        public string ProgramId { get; set; }

        public int Programtype { get; set; }
    }
}
