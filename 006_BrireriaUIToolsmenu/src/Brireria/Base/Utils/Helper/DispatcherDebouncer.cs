/*
 * Delays an action until calls stop coming. Each Debounce replaces the pending action and restarts
 * one DispatcherTimer, pushing the deadline back. OnTick stops the timer before invoking, so the
 * last action runs once per quiet period.
 */
using System.Windows.Threading;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 在 UI 线程上防抖：delay 内的多次 Debounce 只执行最后一次的动作
    /// </summary>
    public class DispatcherDebouncer
    {
        private readonly DispatcherTimer _timer;
        private Action _action;

        public DispatcherDebouncer(TimeSpan delay)
        {
            _timer = new DispatcherTimer { Interval = delay };
            _timer.Tick += OnTick;
        }

        public void Debounce(Action action)
        {
            _action = action;
            _timer.Stop();
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _timer.Stop();
            _action?.Invoke();
        }
    }
}
