namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：改动范围
    /// </summary>
    public enum ChangeRange
    {
        Area
    }
}
