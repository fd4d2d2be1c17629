/*
 * Holds only the display style for a data table widget.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.DataBase
{
    /// <summary>
    /// 数据表内容：显示方式
    /// </summary>
    public class DataBaseContent
    {
        public DisplayStyle DisplayStyle { get; set; }
    }
}
