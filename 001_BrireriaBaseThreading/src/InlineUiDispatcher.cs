/*
 * Carries out every UI dispatch request at once on the calling thread, reports that the caller is
 * always on the UI thread, and ignores priority. Post does not defer work either.
 */
namespace Brireria.Base.Threading;

public sealed class InlineUiDispatcher : IUiDispatcher
{
    public bool IsOnUiThread()
    {
        return true;
    }

    public void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
    {
        ArgumentNullException.ThrowIfNull(action);
        action();
    }

    public T Invoke<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal)
    {
        ArgumentNullException.ThrowIfNull(func);
        return func();
    }

    public void Post(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
    {
        ArgumentNullException.ThrowIfNull(action);
        action();
    }

    public Task InvokeAsync(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        // A token already cancelled returns a cancelled task without running the action.
        // Exceptions from the action become a faulted task rather than being thrown.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled(cancellationToken);
        }

        try
        {
            action();
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public Task<T> InvokeAsync<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(func);
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<T>(cancellationToken);
        }

        try
        {
            return Task.FromResult(func());
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }

    /// <summary>
    /// Because this is an async method, a null func or pre-cancelled token shows up in the returned
    /// task, as faulted or cancelled, rather than being thrown synchronously.
    /// </summary>
    public async Task InvokeAsync(Func<Task> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(func);
        cancellationToken.ThrowIfCancellationRequested();
        await func().ConfigureAwait(false);
    }

    public async Task<T> InvokeAsync<T>(Func<Task<T>> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(func);
        cancellationToken.ThrowIfCancellationRequested();
        return await func().ConfigureAwait(false);
    }
}
