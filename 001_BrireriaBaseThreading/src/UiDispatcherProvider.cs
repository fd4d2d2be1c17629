/*
 * Holds one process-wide IUiDispatcher and forwards every static call to it. It starts as an
 * InlineUiDispatcher. SetDispatcher replaces it, and Reset puts back a fresh inline one. Because
 * each forwarder reads Current at call time, swapping the dispatcher affects only calls made after
 * the swap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Base.Threading
{
    /// <summary>
    /// Global UI dispatcher provider. Shared libraries use this instead of referencing WPF directly.
    /// </summary>
    public static class UiDispatcherProvider
    {
        /// <summary>
        /// Starting with an instance, together with the null check in SetDispatcher, keeps Current
        /// from ever being null.
        /// </summary>
        private static IUiDispatcher _current = new InlineUiDispatcher();

        public static IUiDispatcher Current => _current;

        public static void SetDispatcher(IUiDispatcher dispatcher)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);
            // The reference is swapped atomically, and the previous dispatcher is dropped without
            // being disposed.
            Interlocked.Exchange(ref _current, dispatcher);
        }

        public static void Reset()
        {
            // Each Reset creates a new InlineUiDispatcher rather than reusing the first one.
            Interlocked.Exchange(ref _current, new InlineUiDispatcher());
        }

        public static bool IsOnUiThread()
        {
            return Current.IsOnUiThread();
        }

        public static void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            Current.Invoke(action, priority);
        }

        public static T Invoke<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            return Current.Invoke(func, priority);
        }

        public static void Post(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
        {
            Current.Post(action, priority);
        }

        /// <summary>
        /// This returns the current dispatcher's task unchanged, so cancellation and faults behave
        /// as that dispatcher defines.
        /// </summary>
        public static Task InvokeAsync(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            return Current.InvokeAsync(action, priority, cancellationToken);
        }

        public static Task<T> InvokeAsync<T>(Func<T> func, UiDispatchPriority priority = UiDispatchPriority.Normal, CancellationToken cancellationToken = default)
        {
            return Current.InvokeAsync(func, priority, cancellationToken);
        }
    }
}
