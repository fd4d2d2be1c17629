/*
 * Event payloads that identify a queued task by its Guid. The failure variant also carries the
 * exception, which the background queue's handler logs.
 */
namespace Brireria.Base.Threading;

public class TaskCompletedEventArgs : EventArgs
{
    public Guid TaskId { get; }

    public TaskCompletedEventArgs(Guid taskId)
    {
        TaskId = taskId;
    }
}

public class TaskFailedEventArgs : EventArgs
{
    public Guid TaskId { get; }
    public Exception Exception { get; }

    public TaskFailedEventArgs(Guid taskId, Exception exception)
    {
        TaskId = taskId;
        Exception = exception;
    }
}
