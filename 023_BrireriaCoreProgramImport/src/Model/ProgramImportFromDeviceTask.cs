/*
 * Tracks one import of a program from a device, keyed by task and device serial, with its
 * progress, status and failure code. Status and fail code changes are copied onto the linked
 * PlayListData as integers.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Uitls.Models;
namespace Brireria.Core.ProgramImport.Model;

public class ProgramImportFromDeviceTask : ViewModelBase
{
    public string TaskId { get; init; }
    public string DeviceSn { get; init; }
    public PlayListData ProgramListData { get; init; }
    public string ProgramId { get; init; }
    private int _progress;
    private ProgramImportFromDeviceTaskStatus _status = ProgramImportFromDeviceTaskStatus.Wait;
    private ProgramImportFromDeviceFailCode _failCode;

    public int Progress
    {
        get { return _progress; }
        set { SetProperty(ref _progress, value); }
    }

    public ProgramImportFromDeviceTaskStatus Status
    {
        get { return _status; }
        set
        {
            SetProperty(ref _status, value);
            // The list data may be null; the copy is then skipped and only the task holds the
            // status.
            if (ProgramListData != null)
            {
                ProgramListData.ImportTaskStatus = (int)value;
            }
        }
    }

    public ProgramImportFromDeviceFailCode FailCode
    {
        get { return _failCode; }
        set
        {
            SetProperty(ref _failCode, value);
            if (ProgramListData != null)
            {
                ProgramListData.ImportTaskFailCode = (int)value;
            }
        }
    }

    public ProgramImportFromDeviceTask(string deviceSn, string taskId, PlayListData programListData, string programId,
        ProgramImportFromDeviceTaskStatus status = ProgramImportFromDeviceTaskStatus.Wait, ProgramImportFromDeviceFailCode failCode = ProgramImportFromDeviceFailCode.None)
    {
        DeviceSn = deviceSn;
        TaskId = taskId;
        ProgramListData = programListData;
        ProgramId = programId;
        // These assign the backing fields directly, so the initial status and fail code are not
        // copied onto ProgramListData.
        _status = status;
        _failCode = failCode;
    }

    /// <summary>
    /// Returns the task to waiting with no failure and zero progress, using the setters so the list
    /// data is updated too.
    /// </summary>
    public void Reset()
    {
        Status = ProgramImportFromDeviceTaskStatus.Wait;
        FailCode = ProgramImportFromDeviceFailCode.None;
        Progress = 0;
    }
}
