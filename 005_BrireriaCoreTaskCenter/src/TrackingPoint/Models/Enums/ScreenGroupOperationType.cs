/*
 * Screen group operations. BuildScreenGroupProperties sends the member name as operationType,
 * along with name and value.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：屏幕分组操作
    /// </summary>
    public enum ScreenGroupOperationType
    {
        AddHost,
        Search,
        CreateScreenGroup,
        CreateSubgroup,
        RenameGroup,
        RenameSubGroup,
        DeleteScreenGroup,
        DeleteSubgroup
    }
}
