/*
 * Links one constraint, by its id and source file, to the list of programs it applies to.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 约束对应的节目
    /// </summary>
    public class ConstraintsRelation
    {
        public int ConstraintId { get; set; }

        public string ConstraintSource { get; set; }

        public List<PlaylistRelation> PlaylistRelations { get; set; }
    }
}
