/*
 * Exit animation; its members are lowercase, so their default JSON keys are type and duration.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 出场动画
    /// </summary>
    public class OutAnimation
    {
        public int type { get; set; }

        public long duration { get; set; }
    }
}
