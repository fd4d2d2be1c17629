/*
 * Table widget metadata; Content has no default and may be null.
 */
namespace Brireria.Core.Program.Models.JsonModel.Table
{
    /// <summary>
    /// 表格组件元数据
    /// </summary>
    public class TableInfo
    {
        public TableContent Content { get; set; }
    }
}
