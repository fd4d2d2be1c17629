/*
 * Publish kinds. BuildPublishProgramProperties sends the member name as operationType.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：发布操作
    /// </summary>
    public enum PublishOperationType
    {
        PublishProgram,
        BatchPublishProgram
    }
}
