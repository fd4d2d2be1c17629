/*
 * Detects UI-thread stalls with a Background-priority DispatcherTimer by measuring the wall-clock
 * gap between consecutive ticks. When a gap exceeds the threshold, the tick handler logs it and
 * raises UiFreezeDetected with the gap, the expected interval and a stack trace. Start sets the
 * baseline time, Stop halts the timer, and Dispose stops the timer and unhooks the handler.
 */
using System;
using System.Windows.Threading;
using Brireria.Base.Log;

namespace Main.UiMonitor
{
    public class UiResponsivenessMonitor : IDisposable
    {
        /// <summary>
        /// DispatcherTimer binds to the dispatcher of the constructing thread, so the monitor
        /// watches whichever thread creates it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Time of the previous tick, or of Start; each gap is measured from it.
        /// </summary>
        private DateTime _lastTickTime;
        private readonly int _thresholdMs;
        private readonly int _checkIntervalMs;
        private bool _isRunning;
        private readonly object _lockObject = new object();

        public event EventHandler<UiFreezeEventArgs> UiFreezeDetected;

        /// <summary>
        /// Defaults check every 50 ms and report gaps over 100 ms. For example, if a tick arrives
        /// 180 ms after the previous one, 180 &gt; 100 and FreezeDuration is 180 ms; that figure
        /// includes the normal interval. Neither value is validated.
        /// </summary>
        public UiResponsivenessMonitor(int thresholdMs = 100, int checkIntervalMs = 50)
        {
            _thresholdMs = thresholdMs;
            _checkIntervalMs = checkIntervalMs;
            // Background priority ranks below input and rendering, so any busier work delays the
            // tick, and that delay is what the gap measures.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(checkIntervalMs)
            };
            _timer.Tick += OnTimerTick;
        }

        public void Start()
        {
            lock (_lockObject)
            {
                if (!_isRunning)
                {
                    // Resetting the baseline keeps the first tick after a restart from counting
                    // the stopped period as a freeze.
                    _lastTickTime = DateTime.Now;
                    _timer.Start();
                    _isRunning = true;
                }
            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                if (_isRunning)
                {
                    _timer.Stop();
                    _isRunning = false;
                }
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            try
            {
                var currentTime = DateTime.Now;
                var elapsedMs = (currentTime - _lastTickTime).TotalMilliseconds;

                // 检测是否发生卡顿
                if (elapsedMs > _thresholdMs)
                {
                    // The stack trace is captured inside the tick handler, so it shows the timer
                    // callback path once the dispatcher is free again.
                    var args = new UiFreezeEventArgs
                    {
                        FreezeDuration = TimeSpan.FromMilliseconds(elapsedMs),
                        DetectionTime = currentTime,
                        ExpectedInterval = TimeSpan.FromMilliseconds(_checkIntervalMs),
                        StackTrace = new System.Diagnostics.StackTrace(true)
                    };

                    // 记录详细信息
                    NLogHelper.LogDebug(LogModuleType.Ui, $"[UI FREEZE] UI thread blocked for {elapsedMs:F2}ms at {currentTime:HH:mm:ss.fff}");
                    NLogHelper.LogDebug(LogModuleType.Ui, $"[UI FREEZE META] threshold={_thresholdMs}ms interval={_checkIntervalMs}ms");

                    // 触发事件
                    UiFreezeDetected?.Invoke(this, args);
                }

                // The baseline moves on every tick, whether or not a freeze was reported.
                _lastTickTime = currentTime;
            }
            catch (Exception ex)
            {
                // Exceptions thrown by UiFreezeDetected handlers also land here; the baseline
                // update is then skipped, so the next gap is measured from the older time.
                NLogHelper.LogError(LogModuleType.Ui, "UI监控器异常", ex);
            }
        }

        public void Dispose()
        {
            Stop();
            _timer.Tick -= OnTimerTick;
        }
    }

    public class UiFreezeEventArgs : EventArgs
    {
        public TimeSpan FreezeDuration { get; set; }
        public DateTime DetectionTime { get; set; }
        public TimeSpan ExpectedInterval { get; set; }
        public System.Diagnostics.StackTrace StackTrace { get; set; }

        public override string ToString()
        {
            return $"UI thread blocked for {FreezeDuration.TotalMilliseconds:F2}ms at {DetectionTime:HH:mm:ss.fff}\n {GetStackTraceString()}";
        }

        private string GetStackTraceString()
        {
            // A null trace or one without frames gives an empty string.
            if (StackTrace?.GetFrames() == null) return "";

            var sb = new System.Text.StringBuilder();
            foreach (var frame in StackTrace.GetFrames())
            {
                var method = frame.GetMethod();
                var file = frame.GetFileName();
                var line = frame.GetFileLineNumber();
                // With source info requested, file and line come from debug symbols; without them
                // the file is empty and the line is 0.
                sb.AppendLine($"{method?.Name} in {file}:{line}");
            }
            return sb.ToString();
        }
    }
}
