/*
 * Content of a colorful-text widget: the display mode name and text styling, with page-switch,
 * scroll and twinkle settings left null until they are assigned. TwinkleAttributes is an untyped
 * object, so its JSON shape is not checked.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.ColorfulText
{
    /// <summary>
    /// 炫彩字内容：显示方式（SwitchingType 名称）及其属性
    /// </summary>
    public class ColorfulTextContent
    {
        public string Type { get; set; }

        public ColorfulTextProperty TextProperty { get; set; } = new ColorfulTextProperty();

        public PageSwitchAttributes PageSwitchAttributes { get; set; }

        public ScrollAttributes ScrollAttributes { get; set; }

        public object TwinkleAttributes { get; set; }
    }
}
