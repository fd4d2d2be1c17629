/*
 * Plain pair of animation type code and duration, with no validation.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 动画：类型值（AnimationType）与时长（毫秒）
    /// </summary>
    public class Animation
    {
        public int Type { get; set; }

        public long Duration { get; set; }
    }
}
