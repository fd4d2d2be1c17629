/*
 * Pairs a style Key with the text formatting that segments point to.
 */
namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 文字样式表中的一项，段落中的片段以 Key 引用
    /// </summary>
    public class TextAttribute
    {
        public int Key { get; set; }

        /// <summary>
        /// Defaults to an empty TextInfo rather than null.
        /// </summary>
        public TextInfo TextInfo { get; set; } = new TextInfo();
    }
}
