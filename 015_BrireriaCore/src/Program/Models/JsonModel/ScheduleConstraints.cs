/*
 * A named, numbered set of schedule constraints as stored in a constraint file.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 排期约束（schedule_constraint*.json）
    /// </summary>
    public class ScheduleConstraints
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<Constraints> Constraints { get; set; }
    }
}
