/*
 * Holds one queued unit of work: a fresh Guid, its delegate, its priority, its enqueue time in
 * UTC, and its own cancellation source.
 */
namespace Brireria.Base.Threading;

internal class TaskItem
{
    public Guid Id { get; }
    public Func<CancellationToken, Task> Action { get; }
    public TaskPriority Priority { get; }
    public CancellationTokenSource CancellationTokenSource { get; }
    public DateTime EnqueueTime { get; }

    public TaskItem(Func<CancellationToken, Task> action, TaskPriority priority, CancellationToken cancellationToken = default)
    {
        Id = Guid.NewGuid();
        Action = action ?? throw new ArgumentNullException(nameof(action));
        Priority = priority;
        // A cancellable caller token is linked, so cancelling it cancels this item. Otherwise the
        // item gets a standalone source tied to no outside token.
        CancellationTokenSource = cancellationToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : new CancellationTokenSource();
        EnqueueTime = DateTime.UtcNow;
    }
}
