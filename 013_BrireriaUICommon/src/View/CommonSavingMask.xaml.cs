/*
 * Shows one shared mask window over the application's main window, and can hide itself after a
 * timeout and raise TimedOut. ShowMask and HideMask re-post themselves to the application
 * dispatcher when called from another thread. They do nothing when there is no Application, and
 * ShowMask also does nothing when there is no main window. Each ShowMask drops any earlier timer
 * and HideMask stops it, so at most one timeout is pending.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Brireria.UI.Common.View;

public partial class CommonSavingMask : Window
{
    /// <summary>
    /// Zero or any negative value starts no timer.
    /// </summary>
    private const int NoTimeoutMilliseconds = 0;

    private const double TopOffset = 140;

    private static CommonSavingMask? _instance;

    private DispatcherTimer? _timeoutTimer;

    private CommonSavingMask()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Creates the window on first access and returns that same window afterwards.
    /// </summary>
    public static CommonSavingMask Instance => _instance ?? (_instance = new CommonSavingMask());

    public event Action? TimedOut;

    public void ShowMask(int timeoutMilliseconds = NoTimeoutMilliseconds)
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(new Action(() => { ShowMask(timeoutMilliseconds); }));
            return;
        }

        var ownerWindow = app.MainWindow;
        if (ownerWindow == null)
        {
            return;
        }

        Owner = ownerWindow;

        // When no size is set, the mask measures its content with unlimited space and takes that
        // size, but never less than MinWidth or MinHeight.
        if (double.IsNaN(Width) || double.IsNaN(Height))
        {
            Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = Math.Max(DesiredSize.Width, MinWidth);
            Height = Math.Max(DesiredSize.Height, MinHeight);
        }

        // Centred across the owner, for example owner Left 100, ActualWidth 1920 and Width 400
        // give Left 100 + 760 = 860; Top sits 140 below the owner's top.
        Left = ownerWindow.Left + (ownerWindow.ActualWidth - Width) / 2;
        Top = ownerWindow.Top + TopOffset;

        Show();
        StopTimeoutTimer();

        if (timeoutMilliseconds > 0)
        {
            _timeoutTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(timeoutMilliseconds)
            };
            // The timer is stopped first so it fires only once, then the mask hides, then
            // subscribers hear TimedOut.
            _timeoutTimer.Tick += (_, _) =>
            {
                StopTimeoutTimer();
                HideMask();
                TimedOut?.Invoke();
            };
            _timeoutTimer.Start();
        }
    }

    public void HideMask()
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.BeginInvoke(new Action(HideMask));
            return;
        }

        StopTimeoutTimer();
        Hide();
    }

    private void StopTimeoutTimer()
    {
        if (_timeoutTimer == null)
        {
            return;
        }

        _timeoutTimer.Stop();
        _timeoutTimer = null;
    }
}
