/*
 * Maps one row of the taskcenter table. TaskCenterDB reads and writes this class through its
 * data-access base, and every update and delete matches rows by Uuid.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.TaskCenter.Models.Entity
{
    /// <summary>
    /// taskcenter 表：任务中心的一个任务
    /// </summary>
    public class TaskCenterEntity : DBBaseEntity
    {
        [Key]
        public string Uuid { get; set; }

        public TaskType TaskType { get; set; }

        /// <summary>
        /// Only ModifyTaskContentByID replaces this column. ModifyTask leaves it as it is.
        /// </summary>
        public string TaskContent { get; set; }

        public string DeviceSn { get; set; }

        public string DeviceName { get; set; }

        public string TaskName { get; set; }

        public DateTime TaskTime { get; set; }

        /// <summary>
        /// CustomTaskStatus 的整数值
        /// </summary>
        public int TaskStatus { get; set; }

        public string TaskFailedReason { get; set; }

        /// <summary>
        /// ModifyTask writes this from the task's Progress, together with the status and the
        /// failure reason.
        /// </summary>
        public int TaskProgress { get; set; }

        public string BatchId { get; set; }
    }
}
