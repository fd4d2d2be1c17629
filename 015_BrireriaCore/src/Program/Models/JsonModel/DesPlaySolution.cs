/*
 * One task in a play solution: its id, name, stacking order, layout and background color.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 播出方案中的一项任务
    /// </summary>
    public class DesPlaySolution
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int ZOrder { get; set; }

        public Layout Layout { get; set; }

        public string BackgroundColor { get; set; }
    }
}
