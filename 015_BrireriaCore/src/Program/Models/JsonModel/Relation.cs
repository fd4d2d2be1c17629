/*
 * Links a task id and a play solution source to the schedule constraints that apply to it.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 播出方案任务对应的约束
    /// </summary>
    public class Relation
    {
        public int TaskId { get; set; }

        public string PlaySolutionSource { get; set; }

        public ConstraintsRelation[] ScheduleConstraints { get; set; }
    }
}
