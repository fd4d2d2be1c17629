/*
 * Countdown widget metadata that holds only text styling, created non-null on construction.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.CountdownMedia
{
    /// <summary>
    /// 倒计时组件元数据
    /// </summary>
    public class Countdown
    {
        public TextInfo TextAttributes { get; set; } = new TextInfo();
    }
}
