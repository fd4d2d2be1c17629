/*
 * Page-switch settings; the entry animation is created by default, so it starts non-null.
 */
namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 翻页属性：每页停留时长（毫秒）与翻页动画
    /// </summary>
    public class PageSwitchAttributes
    {
        public int RemainDuration { get; set; }

        public Animation InAnimation { get; set; } = new Animation();
    }
}
