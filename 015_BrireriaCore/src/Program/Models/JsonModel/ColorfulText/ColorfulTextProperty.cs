/*
 * Text style for colorful text; Font and EffectTypeInfo start as new objects, while spacing and
 * stroke width default to zero.
 */
namespace Brireria.Core.Program.Models.JsonModel.ColorfulText
{
    /// <summary>
    /// 炫彩字文字属性
    /// </summary>
    public class ColorfulTextProperty
    {
        public CustomFont Font { get; set; } = new CustomFont();

        public EffectTypeInfo EffectTypeInfo { get; set; } = new EffectTypeInfo();

        public int LetterSpacing { get; set; }

        public bool StrokeEnable { get; set; }

        public int StrokeWidth { get; set; }
    }
}
