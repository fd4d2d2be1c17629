namespace Brireria.UI.Common.Helper;

/// <summary>
/// 单个导出操作的状态；Running 之外都是终态
/// </summary>
public enum SingleExportStatus
{
    Running = 0,
    Success,
    Failed,
    Canceled,

    Succeeded = Success,
}
