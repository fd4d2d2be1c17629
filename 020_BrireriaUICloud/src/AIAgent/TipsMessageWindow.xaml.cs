/*
 * Progress tip window drawn over an owner window in one of two forms. Show gives a compact tip.
 * ShowModal sizes the window to the owner's bounds, reveals the hit layer and modal tip, and
 * offers a cancel button that runs a caller callback. ShowModal still calls Show, so it does not
 * block the caller. UpdateProgress writes into both forms' text blocks, so callers need not know
 * which one is visible.
 */
using System.Windows;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Cloud.AIAgent
{
    public partial class TipsMessageWindow : MaskWindow
    {
        private bool _isModal;
        private Action? _onCancel;

        public TipsMessageWindow()
        {
            InitializeComponent();
        }

        public static TipsMessageWindow Show(Window ownerWindow)
        {
            var wnd = new TipsMessageWindow
            {
                Owner = ownerWindow
            };

            wnd.Show();

            return wnd;
        }

        public static TipsMessageWindow ShowModal(Window ownerWindow, Action? onCancel = null)
        {
            var wnd = new TipsMessageWindow();
            // This must be set before Show, so that both load handlers re-apply owner bounds
            // instead of running the base load logic.
            wnd._isModal = true;
            wnd._onCancel = onCancel;

            wnd.Owner = ownerWindow;
            wnd.ResizeMode = ResizeMode.NoResize;
            wnd.ShowInTaskbar = false;
            // Bounds are applied here and again in both load handlers.
            wnd.ApplyModalOwnerBounds(ownerWindow);

            if (wnd.ModalHitLayer != null)
            {
                wnd.ModalHitLayer.Visibility = Visibility.Visible;
            }

            wnd.CompactTip.Visibility = Visibility.Collapsed;
            wnd.ModalTip.Visibility = Visibility.Visible;

            wnd.Show();

            return wnd;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled before the callback runs. If the window is no longer loaded
            // afterwards, it stays open with the button disabled.
            if (CancelButton != null)
            {
                CancelButton.IsEnabled = false;
            }

            _onCancel?.Invoke();

            // Close only if still loaded, since the callback may already have closed the window.
            if (IsLoaded)
            {
                Close();
            }
        }

        private void TipsMessageWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isModal)
            {
                ApplyModalOwnerBounds(Owner);
            }
        }

        /// <summary>
        /// In modal mode the base load behaviour is skipped entirely, and only the owner bounds are
        /// applied.
        /// </summary>
        protected override void onLoaded(object sender, RoutedEventArgs e)
        {
            if (_isModal)
            {
                ApplyModalOwnerBounds(Owner);
                return;
            }

            base.onLoaded(sender, e);
        }

        private void ApplyModalOwnerBounds(Window? ownerWindow)
        {
            if (ownerWindow == null)
            {
                // With no owner, the window covers the screen's work area, centered.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Width = SystemParameters.WorkArea.Width;
                Height = SystemParameters.WorkArea.Height;
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = ownerWindow.Left;
            Top = ownerWindow.Top;
            // Falls back to the declared Width and Height when the owner has not been rendered yet
            // and its actual size is 0.
            Width = ownerWindow.ActualWidth > 0 ? ownerWindow.ActualWidth : ownerWindow.Width;
            Height = ownerWindow.ActualHeight > 0 ? ownerWindow.ActualHeight : ownerWindow.Height;
        }

        /// <summary>
        /// Both text sets are written without clamping. For example, 42 shows "42%", and 150 shows
        /// "150%".
        /// </summary>
        public void UpdateProgress(int percent, string statusText)
        {
            var percentText = $"{percent}%";
            PercentText.Text = percentText;
            StatusText.Text = statusText;
            ModalPercentText.Text = percentText;
            ModalStatusText.Text = statusText;
        }
    }
}
