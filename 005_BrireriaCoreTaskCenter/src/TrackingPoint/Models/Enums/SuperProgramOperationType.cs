/*
 * Schedule operations. BuildSuperProgramProperties sends the member name under operationType,
 * together with terminal, device, program name and outcome fields.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums
{
    /// <summary>
    /// 埋点：排期（超级节目）操作
    /// </summary>
    public enum SuperProgramOperationType
    {
        SuperProgram_PublishSched,
        SuperProgram_BatchPublishSched,
        CreateSchedule,
        OpenSchedule,
        GenerateSchedule,
        RenameSuccess,
        CopySchedule,
        DeleteSchedule,
        ImportSuccess,
        GeneralExport,
        ExportUDisk
    }
}
