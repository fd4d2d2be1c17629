/*
 * Shows a dialog sized to cover its owner, which is the application's main window by default or
 * 1920 by 1080 when there is no main window, with a DialogSelectTypeViewModel as its data context.
 * It stays topmost only while active and reports every non-client hit test as client area. A press
 * on the grid closes it. When the view model has no close action, the Closing and Closed handlers
 * each invoke its CancelCallback.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Common.View;

public partial class DialogSelectTypeWindow : LifecycleWindow
{
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;

    public DialogSelectTypeWindow()
    {
        InitializeComponent();
        DataContext = new DialogSelectTypeViewModel();

        Owner = Application.Current.MainWindow;
        Width = Application.Current.MainWindow == null ? 1920 : Application.Current.MainWindow.ActualWidth;
        Height = Application.Current.MainWindow == null ? 1080 : Application.Current.MainWindow.ActualHeight;

        Activated += Dialog_Activated;
        Deactivated += Dialog_Deactivated;
    }

    /// <summary>
    /// A null owner is ignored; otherwise the dialog takes the owner's current ActualWidth and
    /// ActualHeight.
    /// </summary>
    public void SetOwner(Window ownerWindow)
    {
        if (ownerWindow != null)
        {
            Owner = ownerWindow;
            Width = ownerWindow.ActualWidth;
            Height = ownerWindow.ActualHeight;
        }
    }

    /// <summary>
    /// Together with Dialog_Deactivated, this keeps the dialog above other windows only while it
    /// has focus.
    /// </summary>
    private void Dialog_Activated(object? sender, EventArgs e)
    {
        Topmost = true;
    }

    private void Dialog_Deactivated(object? sender, EventArgs e)
    {
        Topmost = false;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(WndProc);
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_NCHITTEST)
        {
            // Returning HTCLIENT for every point means Windows finds no caption or border, so the
            // window cannot be dragged or resized from its edges.
            handled = true;
            return new IntPtr(HTCLIENT);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// With no close action on the view model, closing counts as a cancel.
    /// </summary>
    private void GroupWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (DataContext is DialogSelectTypeViewModel viewModel)
        {
            if (!viewModel.HasCloseAction)
            {
                viewModel.CancelCallback?.Invoke();
            }
        }
    }

    private void GroupWindow_Closed(object? sender, EventArgs e)
    {
        if (DataContext is DialogSelectTypeViewModel viewModel)
        {
            if (!viewModel.HasCloseAction)
            {
                viewModel.CancelCallback?.Invoke();
            }
        }
    }

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }
}
