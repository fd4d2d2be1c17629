/*
 * Once Initialize has run, any FrameworkElement that receives keyboard focus has its
 * FocusVisualStyle cleared, which removes the focus rectangle app-wide. The class handler also
 * runs for events that are already handled.
 */
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Common.Helper
{
    public static class FocusVisualStyleRemover
    {
        private static bool _initialized;

        public static void Initialize()
        {
            // The flag makes repeated Initialize calls no-ops, so the class handler is registered
            // only once.
            if (_initialized) 
                return;

            _initialized = true;

            EventManager.RegisterClassHandler(
                typeof(FrameworkElement),
                Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus), true);
        }

        private static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is FrameworkElement element && element.FocusVisualStyle != null)
            {
                element.FocusVisualStyle = null;
            }
        }
    }
}
