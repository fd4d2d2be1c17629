/*
 * Outcome of a tracked action, reported by member name through ToActionStateString.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：操作结果
    /// </summary>
    public enum ActionState
    {
        Success,
        Fail
    }
}
