/*
 * Ties a play solution file, by id, name and source, to an array of relations that stays null
 * until set.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 播出方案、约束与节目间的关系（playSolutionRelation.json）
    /// </summary>
    public class PlaySolutionRelation
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string PlaySolutionSource { get; set; }

        public Relation[] Relations { get; set; }
    }
}
