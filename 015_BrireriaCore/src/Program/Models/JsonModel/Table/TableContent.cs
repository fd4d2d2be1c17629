/*
 * Table display style and text styles; unlike the rich-text model, neither has a default, so both
 * may be null.
 */
using System.Collections.ObjectModel;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.Table
{
    /// <summary>
    /// 表格内容：显示方式与文字样式
    /// </summary>
    public class TableContent
    {
        public DisplayStyle DisplayStyle { get; set; }

        public ObservableCollection<TextAttribute> TextAttributes { get; set; }
    }
}
