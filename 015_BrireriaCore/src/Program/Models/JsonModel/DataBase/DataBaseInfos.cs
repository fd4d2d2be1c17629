/*
 * Data table metadata that wraps one content object, which stays null until set.
 */
namespace Brireria.Core.Program.Models.JsonModel.DataBase
{
    /// <summary>
    /// 数据表组件元数据（以表格形式下发）
    /// </summary>
    public class DataBaseInfos
    {
        public DataBaseContent Content { get; set; }
    }
}
