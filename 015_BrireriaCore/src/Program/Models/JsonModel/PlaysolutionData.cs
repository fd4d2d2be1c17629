/*
 * Plain settable model of a play solution file; ItemCount is a separate value, and nothing here
 * keeps it equal to the number of entries in Items.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 播出方案（play_solution.json）
    /// </summary>
    public class PlaysolutionData
    {
        public string Version { get; set; }

        public Source Source { get; set; }

        public string Name { get; set; }

        public Guid Uuid { get; set; }

        public int[] Target { get; set; }

        public string PickType { get; set; }

        public int ItemCount { get; set; }

        public List<DesPlaySolution> Items { get; set; }
    }
}
