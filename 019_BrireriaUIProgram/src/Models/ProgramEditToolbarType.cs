/*
 * Names the toolbar actions; the command parameter is matched by member name, so renaming a member
 * changes which parameter string selects it.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 节目编辑工具栏操作（ToolbarCommand 的参数按成员名解析）
/// </summary>
public enum ProgramEditToolbarType
{
    Clear,
    Delete,
    UpZorder,
    DownZorder,
    TopZorder,
    BottomZorder,
    Full,
    VFull,
    HFull,
    VTop,
    VCenter,
    VBottom,
    HLeft,
    HCenter,
    HRight,
    Less,
    More,
    OriginalSize,
    AutoFit
}
