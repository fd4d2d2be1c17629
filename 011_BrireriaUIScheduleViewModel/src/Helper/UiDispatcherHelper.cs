/*
 * Queues an action on the WPF application dispatcher at the given priority, or runs it
 * synchronously on the calling thread when there is no current Application.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Brireria.UI.Schedule.Helper
{
    /// <summary>
    /// 把操作排到 UI 线程
    /// </summary>
    public static class UiDispatcherHelper
    {
        /// <summary>
        /// 按优先级异步排到 UI 调度器；没有应用程序调度器时直接执行
        /// </summary>
        public static void Post(Action action, DispatcherPriority priority)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return;
            }

            dispatcher.BeginInvoke(action, priority);
        }
    }
}
