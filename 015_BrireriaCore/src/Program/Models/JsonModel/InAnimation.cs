/*
 * Entry animation; its members are PascalCase, unlike the lowercase members of OutAnimation.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 入场动画
    /// </summary>
    public class InAnimation
    {
        public int Type { get; set; }

        public long Duration { get; set; }
    }
}
