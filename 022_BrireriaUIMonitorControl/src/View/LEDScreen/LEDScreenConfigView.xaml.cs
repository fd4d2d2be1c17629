/*
 * Code-behind for an LED screen configuration page. It keeps a grid at a fixed width-to-height
 * ratio, passes port clicks and receiver grid focus changes to the view model, and drives keyboard
 * wiring with the arrow keys. Pressing an arrow key starts wiring through the main view model and
 * applies one step at once. After a 500 ms delay the step repeats every 100 ms, and releasing that
 * key submits the wiring. Losing focus, window deactivation, unloading or a data context change
 * stop both timers and then either submit or cancel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using Config;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Common.ViewModel;
using Brireria.Base.FrameRouter.Attributes;
using Brireria.UI.MonitorControl.Models;
using Brireria.UI.MonitorControl.ViewModel.LEDScreen;

namespace Brireria.UI.MonitorControl.View.LEDScreen;

[InjectViewModel(typeof(LEDScreenConfigViewMode))]
[RequiresAuth(typeof(HighLoginAuthAction))]
public partial class LEDScreenConfigView : LifecyclePage
{
    /// <summary>
    /// Width divided by height for the layout grid; for example, a grid 700 px wide is given a
    /// height of 500 px.
    /// </summary>
    private const double AspectRatio = 1.4;
    private DispatcherTimer? _initialDelayTimer;
    private DispatcherTimer? _repeatTimer;
    /// <summary>
    /// The arrow key that drives the current press and repeat cycle; Key.None when no key is held.
    /// </summary>
    private Key _pressedKey = Key.None;
    /// <summary>
    /// Kept so the Deactivated handler can be detached from the same window on reload or unload.
    /// </summary>
    private Window? _keyboardHostWindow;

    public LEDScreenConfigView()
    {
        InitializeComponent();
        // A resource reference updates the content whenever the "TestScreen" resource is replaced,
        // for example by a theme change.
        test.SetResourceReference(ContentProperty, "TestScreen");
        _initialDelayTimer  = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _initialDelayTimer .Tick += InitialDelayTimer_Tick;
        _repeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _repeatTimer.Tick += RepeatTimer_Tick;
        Loaded += KeyboardWiring_Loaded;
        Unloaded += KeyboardWiring_Unloaded;
        IsKeyboardFocusWithinChanged += KeyboardWiring_FocusChanged;
        DataContextChanged += KeyboardWiring_DataContextChanged;
        // Refreshing the items control rebuilds the port items so they pick up the new theme.
        CommonAppConfig.AppThemeTypeChanged += (s, e) =>
        {
            PortItemsControl?.Items?.Refresh();
        };
    }

    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var grid = sender as System.Windows.Controls.Grid;
        if (grid is not null)
        {
            // Height follows ActualWidth on every size change, so the ratio holds as the page
            // resizes.
            grid.Height = grid.ActualWidth / AspectRatio;
        }
    }

    private void MasterPort_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var border = sender as Border;
        if (border is null)
        {
            return;
        }

        var item = border.DataContext as PortUIMode;
        if (item is null)
        {
            return;
        }

        if (DataContext is not LEDScreenConfigViewMode vm)
        {
            return;
        }

        // Only master-port clicks set this flag before the selection update.
        vm.MainViewMode.IsClickPort = true;
        vm.PortSelectedUpdate(item, master: true);
    }

    private void SlavePort_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Unlike the master handler, a missing Border or port item is not filtered out, and null
        // is passed on.
        var item = (sender as Border)?.DataContext as PortUIMode;

        if (DataContext is not LEDScreenConfigViewMode vm)
        {
            return;
        }

        vm.PortSelectedUpdate(item, master: false);
    }
    
    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only index 2 of displayControl shows the test label and its content.
        if (displayControl.SelectedIndex == 2)
        {
            testlable.Visibility = test.Visibility = Visibility.Visible;
        }
        else
        {
            testlable.Visibility = test.Visibility = Visibility.Collapsed;
        }
    }

    private void KeyboardWiring_Loaded(object sender, RoutedEventArgs e)
    {
        // Detaching from the previous window first stops a repeated Loaded event from subscribing
        // twice.
        if (_keyboardHostWindow is not null)
        {
            _keyboardHostWindow.Deactivated -= KeyboardWiring_Deactivated;
        }

        _keyboardHostWindow = Window.GetWindow(this);
        if (_keyboardHostWindow is not null)
        {
            _keyboardHostWindow.Deactivated += KeyboardWiring_Deactivated;
        }
    }

    private void KeyboardWiring_Unloaded(object sender, RoutedEventArgs e)
    {
        StopKeyboardWiring(false);
        if (_keyboardHostWindow is not null)
        {
            _keyboardHostWindow.Deactivated -= KeyboardWiring_Deactivated;
        }

        _keyboardHostWindow = null;
    }

    private void KeyboardWiring_FocusChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only focus leaving the page matters; wiring is submitted if the page is still loaded and
        // visible, otherwise it is cancelled.
        if (e.NewValue is bool isWithin && !isWithin)
        {
            StopKeyboardWiring(submit: IsLoaded && IsVisible);
        }
    }

    private void KeyboardWiring_Deactivated(object? sender, EventArgs e)
    {
        StopKeyboardWiring(submit: IsLoaded && IsVisible);
    }

    private void KeyboardWiring_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The outgoing view model is cancelled here because StopKeyboardWiring below only reaches
        // the new DataContext.
        if (e.OldValue is LEDScreenConfigViewMode oldVm)
        {
            oldVm.MainViewMode.CancelKeyboardWiring();
        }

        StopKeyboardWiring(false);
    }

    /// <summary>
    /// Local state is reset first, so timers stop and the key clears even when no matching view
    /// model is attached.
    /// </summary>
    private void StopKeyboardWiring(bool submit)
    {
        _initialDelayTimer.Stop();
        _repeatTimer.Stop();
        _pressedKey = Key.None;

        if (DataContext is not LEDScreenConfigViewMode vm)
        {
            return;
        }

        if (submit)
        {
            vm.MainViewMode.EndKeyboardWiring();
        }
        else
        {
            vm.MainViewMode.CancelKeyboardWiring();
        }
    }

    private void LifecyclePage_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == _pressedKey && _repeatTimer.IsEnabled)  _repeatTimer.Stop();
        e.Handled = true;
    }

    /// <summary>
    /// Applies one step for the key; if the view model has already left wiring mode, the local
    /// timers and key are reset instead.
    /// </summary>
    void Operate(Key key)
    {
        if (DataContext is not LEDScreenConfigViewMode vm)
        {
            return;
        }

        if (!vm.MainViewMode.IsKeyboardWiring)
        {
            StopKeyboardWiring(submit: false);
            return;
        }

        vm.MainViewMode.SetBlankWithKey(key);
    }

    private void tipImg_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        popupTest.IsOpen = true;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        popupTest.IsOpen = false;
    }

    private void tipImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        popupTest.IsOpen = false;
    }

    private void page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right)return;
        if (DataContext is not LEDScreenConfigViewMode vm)
        {
            return;
        }

        // A new cycle starts on a different key, when wiring is inactive, or when neither timer
        // runs. Auto-repeat KeyDown events for the held key are swallowed, so the timers alone set
        // the repeat rate.
        if (e.Key != _pressedKey || !vm.MainViewMode.IsKeyboardWiring || (!_initialDelayTimer.IsEnabled && !_repeatTimer.IsEnabled))
        {
            _pressedKey = e.Key;
            vm.MainViewMode.BeginKeyboardWiring();
            Operate(_pressedKey);
            // Stop followed by Start restarts the 500 ms delay from zero.
            _initialDelayTimer.Stop();
            _initialDelayTimer.Start();
            _repeatTimer.Stop();
        }

        e.Handled = true;
    }

    private void RepeatTimer_Tick(object? sender, EventArgs e)
    {
        Operate(_pressedKey);
    }

    private void page_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Left && e.Key != Key.Right) return;

        // Releasing any arrow key other than the driving one is ignored.
        if (e.Key == _pressedKey)
        {
            StopKeyboardWiring(submit: true);
        }
    }
    
    private void InitialDelayTimer_Tick(object? sender, EventArgs e)
    {
        // The delay fires once and then hands over to the 100 ms repeat timer, but only if wiring
        // is still active.
        _initialDelayTimer.Stop();
        if (DataContext is LEDScreenConfigViewMode vm && vm.MainViewMode.IsKeyboardWiring)
        {
            _repeatTimer.Start();
        }
        else
        {
            StopKeyboardWiring(submit: false);
        }
    }

    private void ReceiverGridCol_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is LEDScreenConfigViewMode vm)
            vm.MainViewMode.NotifyReceiverGridColGotFocus();
    }

    private void ReceiverGridCol_LostFocus(object sender, RoutedEventArgs e)
    {
        // Lost-focus changes are applied only while IsMonitoringNoLedOut is set.
        if (DataContext is not LEDScreenConfigViewMode vm || !vm.MainViewMode.IsMonitoringNoLedOut)
            return;

        // Background priority defers the update until input and layout work queued at higher
        // priority has run.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            vm.MainViewMode.ApplyReceiverGridColLostFocus();
        });
    }

    private void ReceiverGridRow_GotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is LEDScreenConfigViewMode vm)
            vm.MainViewMode.NotifyReceiverGridRowGotFocus();
    }

    private void ReceiverGridRow_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LEDScreenConfigViewMode vm || !vm.MainViewMode.IsMonitoringNoLedOut)
            return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            vm.MainViewMode.ApplyReceiverGridRowLostFocus();
        });
    }

}
