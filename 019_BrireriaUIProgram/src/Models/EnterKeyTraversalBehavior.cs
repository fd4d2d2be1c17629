/*
 * Makes Enter end typing in a TextBox: focus moves to the next element in tab order and keyboard
 * focus is then cleared, so arrow keys reach the surrounding list again. The handler is subscribed
 * on attach and removed on detach.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Program.Models
{
    public class EnterKeyTraversalBehavior : Behavior<TextBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.KeyDown += AssociatedObject_KeyDown;
        }
        protected override void OnDetaching()
        {
            AssociatedObject.KeyDown -= AssociatedObject_KeyDown;
            base.OnDetaching();
        }

        private void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                //编辑文本框输入完回车后，按键盘上下键无法选中列表子项的问题。
                //原因是焦点在文本框上，现在是让焦点向下一个元素传递
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                AssociatedObject.MoveFocus(tRequest);
                //这一步很关键，输入回车后清除键盘焦点
                Keyboard.ClearFocus();
                // Marks Enter as handled so later KeyDown handlers do not act on it.
                e.Handled = true;
            }
        }
    }
}
