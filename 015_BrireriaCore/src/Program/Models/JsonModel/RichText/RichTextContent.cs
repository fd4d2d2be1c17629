/*
 * The whole rich-text body: a style table that segments reference by key, ordered paragraphs,
 * display style and a paging flag. The collections and DisplayStyle start non-null; AudioAttribute
 * and BackgroundMusic stay null until assigned.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 富文本内容：样式表、段落、显示方式与语音
    /// </summary>
    public class RichTextContent
    {
        public ObservableCollection<TextAttribute> TextAttributes { get; set; } = new ObservableCollection<TextAttribute>();

        public ObservableCollection<Paragraph> Paragraphs { get; set; } = new ObservableCollection<Paragraph>();

        public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

        /// <summary>
        /// 自动分页
        /// </summary>
        public bool AutoPaging { get; set; }

        public AudioAttribute AudioAttribute { get; set; }

        public BackgroundMusic BackgroundMusic { get; set; }
    }
}
