/*
 * Table text style holding only a font, created non-null by default.
 */
namespace Brireria.Core.Program.Models.JsonModel.Table
{
    /// <summary>
    /// 表格文字样式
    /// </summary>
    public class TextAttribute
    {
        public CustomFont Font { get; set; } = new CustomFont();
    }
}
