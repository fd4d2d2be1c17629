/*
 * Wraps the scroll effect, which is created by default so it starts non-null.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 滚动属性
    /// </summary>
    public class ScrollAttributes
    {
        public ScrollEffect Effect { get; set; } = new ScrollEffect();
    }
}
