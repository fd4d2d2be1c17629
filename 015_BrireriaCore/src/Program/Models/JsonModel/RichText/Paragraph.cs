/*
 * One paragraph: background colour, alignment strings, letter and line spacing, and an ordered
 * list of lines. The alignments are free strings, so a value outside the documented set is not
 * rejected here.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 段落：对齐方式为 "LEFT"/"CENTER"/"RIGHT"、"TOP"/"CENTER"/"BOTTOM"
    /// </summary>
    public class Paragraph
    {
        public string BackgroundColor { get; set; }

        public string HorizontalAlignment { get; set; }

        public string VerticalAlignment { get; set; }

        public int LetterSpacing { get; set; }

        public float LineSpacing { get; set; }

        public ObservableCollection<Line> Lines { get; set; } = new ObservableCollection<Line>();
    }
}
