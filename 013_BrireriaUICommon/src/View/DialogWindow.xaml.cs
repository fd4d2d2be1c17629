/*
 * Shows a MaskWindow dialog that covers its owner, with a DialogBoxViewModel as its data context,
 * and treats closing with no close action as a cancel. Like the select-type dialog, it is topmost
 * only while active and reports every non-client hit test as client area. The isFirstClose flag
 * can make one press on the backdrop grid be ignored. When the flag is false, that press leaves
 * the dialog open and sets the flag back to true, so the next press closes it. A press on the
 * stack panel toggles the check box.
 */
using System.Windows;
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Interop;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Common.View
{
    public partial class DialogWindow : MaskWindow
    {
        /// <summary>
        /// When false, the next backdrop press is ignored; Grid_MouseDown sets it back to true
        /// after each press.
        /// </summary>
        private bool isFirstClose = true;

        private const int WM_NCHITTEST = 0x0084;
        private const int HTCLIENT = 1;

        /// <summary>
        /// hasTitle, isDarkAdaptive, isDataContext and needTiming are the names other callers give the
        /// same flag; they only ever pass true, which is how the dialog always is.
        /// </summary>
        public DialogWindow(bool isFirstClose = true, bool hasTitle = true, bool isDarkAdaptive = true,
            bool isDataContext = true, bool needTiming = true)
        {
            InitializeComponent();

            // Passing false makes only the first backdrop press skip closing.
            this.isFirstClose = isFirstClose;
            this.DataContext = new DialogBoxViewModel();

            this.Owner = Application.Current.MainWindow;
            this.Width = Application.Current.MainWindow == null ? 1920 : Application.Current.MainWindow.ActualWidth;
            this.Height = Application.Current.MainWindow == null ? 1080 : Application.Current.MainWindow.ActualHeight;

            this.Activated += Dialog_Activated;
            this.Deactivated += Dialog_Deactivated;
        }

        /// <summary>
        /// sizeOwner lets the size come from another element, such as a panel inside the owner
        /// window. A null ownerWindow leaves the owner and size unchanged.
        /// </summary>
        public void SetOwner(Window ownerWindow, FrameworkElement? sizeOwner = null)
        {
            if (ownerWindow != null)
            {
                var sizeSource = sizeOwner ?? ownerWindow;
                Owner = ownerWindow;
                Width = sizeSource.ActualWidth;
                Height = sizeSource.ActualHeight;
            }
        }

        private void Dialog_Activated(object? sender, EventArgs e)
        {
            this.Topmost = true;
        }

        private void Dialog_Deactivated(object? sender, EventArgs e)
        {
            this.Topmost = false;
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
                // Every point reports as client area, so there is no caption to drag and no border
                // to resize.
                handled = true;
                return new IntPtr(HTCLIENT);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs on Closing and again in GroupWindow_Closed, each time invoking CancelCallback only
        /// when HasCloseAction is false.
        /// </summary>
        private void GroupWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (this.DataContext is DialogBoxViewModel viewModel)
            {
                if (!viewModel.HasCloseAction)
                {
                    viewModel.CancelCallback?.Invoke();
                }
            }
        }

        private void GroupWindow_Closed(object? sender, EventArgs e)
        {
            if (this.DataContext is DialogBoxViewModel viewModel)
            {
                if (!viewModel.HasCloseAction)
                {
                    viewModel.CancelCallback?.Invoke();
                }
            }
        }

        /// <summary>
        /// Trace: if isFirstClose starts false, the first press leaves the dialog open and sets the
        /// flag to true, and the second press closes it.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (isFirstClose)
            {
                Close();
            }

            isFirstClose = true;
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // IsChecked is a nullable bool and negating null gives null, so an indeterminate box
            // stays indeterminate.
            checkBox.IsChecked = !checkBox.IsChecked;
        }
    }
}
