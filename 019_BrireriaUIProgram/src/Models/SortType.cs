namespace Brireria.UI.Program.Models;

/// <summary>
/// 排序方向
/// </summary>
public enum SortType
{
    Asc,
    Desc
}
