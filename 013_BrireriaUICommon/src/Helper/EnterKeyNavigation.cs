/*
 * Turns the Enter key into "move to the next focusable element" for any UIElement whose attached
 * IsEnabled flag is set, usually from XAML. Setting the flag subscribes a PreviewKeyDown handler
 * and clearing it unsubscribes. The handler moves focus along the tab order and marks Enter as
 * handled.
 */
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Common.Helper
{
    public static class EnterKeyNavigation
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled",
                                                typeof(bool),
                                                typeof(EnterKeyNavigation),
                                                new PropertyMetadata(false, OnIsEnabledChanged));

        // Getter and Setter logic
        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        // Logic
        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not UIElements are ignored. WPF calls this only when the value
            // actually changes, so setting true twice never subscribes the handler twice.
            if (d is UIElement element)
                if ((bool)e.NewValue)
                    element.PreviewKeyDown += OnPreviewKeyDown;
                else
                    element.PreviewKeyDown -= OnPreviewKeyDown;
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                MoveFocus(sender as UIElement, FocusNavigationDirection.Next);
                e.Handled = true; // prevents a 'ding' sound | prevents enter-key events elsewhere in your UI
            }
        }

        private static void MoveFocus(UIElement currentElement, FocusNavigationDirection direction)
        {
            // Traversal starts from the element that carries the property (the sender), and its
            // Next direction follows tab order.
            if (currentElement != null)
            {
                var request = new TraversalRequest(direction);
                currentElement.MoveFocus(request);
            }
        }
    }
}
