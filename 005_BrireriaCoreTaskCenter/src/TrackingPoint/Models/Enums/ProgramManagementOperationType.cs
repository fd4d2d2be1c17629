/*
 * Program management operations. ToOperationTypeString reports member names as written, Chinese
 * names included.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：节目管理操作
    /// </summary>
    public enum ProgramManagementOperationType
    {
        新建节目,
        复制节目,
        删除节目列表,
        U盘导出列表,
        Import,
        Preview,
        Save,
        ReadFromDevice
    }
}
