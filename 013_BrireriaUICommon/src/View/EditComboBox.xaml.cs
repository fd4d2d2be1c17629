/*
 * Editable combo box that selects an item on the first left-button press in the drop-down and
 * swallows item mouse-ups that come within 300 ms of opening. On each DropDownOpened it records
 * the time. Then, at Loaded priority, it hooks its handlers onto each item container that exists,
 * first removing them so repeated openings never attach them twice. The inner text box's handlers
 * send focus changes to InputFocusedCommand, select all text on focus when IsFocusedSelectedAll is
 * set, and copy typed text into Text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Common.View
{
    /// <summary>
    /// EditComboBox.xaml 的交互逻辑
    /// </summary>
    public partial class EditComboBox : ComboBox
    {
        /// <summary>
        /// Set on each opening and read by ComboBoxItem_PreviewMouseUp.
        /// </summary>
        private DateTime _dropDownOpenedTime;
        /// <summary>
        /// Length of the window after opening in which item mouse-ups are swallowed.
        /// </summary>
        private const int ClickDelayMs = 300;

        public static readonly DependencyProperty IsFocusedSelectedAllProperty =
            DependencyProperty.Register("IsFocusedSelectedAll", typeof(bool), typeof(EditComboBox), new PropertyMetadata(true));

        /// <summary>
        /// 是否获取到焦点时自动选择到所有东西，默认为True，不设置情况下TextBox只支持点击的方式选择进行编辑
        /// </summary>
        public bool IsFocusedSelectedAll
        {
            get => (bool)GetValue(IsFocusedSelectedAllProperty);
            set => SetValue(IsFocusedSelectedAllProperty, value);
        }

        public static readonly DependencyProperty InputFocusedCommandProperty =
            DependencyProperty.Register("InputFocusedCommand", typeof(ICommand), typeof(EditComboBox),
                new PropertyMetadata(null));

        public ICommand InputFocusedCommand
        {
            get => (ICommand)GetValue(InputFocusedCommandProperty);
            set => SetValue(InputFocusedCommandProperty, value);
        }

        public EditComboBox()
        {
            InitializeComponent();

            DropDownOpened += EditComboBox_DropDownOpened;
        }

        private void EditComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            _dropDownOpenedTime = DateTime.Now;

            // Deferred to Loaded priority so the containers made for the opened list exist. Items
            // with no container, where ContainerFromItem returns null, are skipped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The list may have closed before this callback runs, and then nothing is hooked.
                if (!IsDropDownOpen)
                {
                    return;
                }

                foreach (ComboBoxItem comboBoxItem in ItemContainerGenerator.Items.Cast<object>()
                             .Select(item => ItemContainerGenerator.ContainerFromItem(item) as ComboBoxItem)
                             .Where(item => item != null)
                             .ToList())
                {
                    if (comboBoxItem != null)
                    {
                        // Unhooking before hooking keeps exactly one subscription per container
                        // across repeated openings.
                        comboBoxItem.PreviewMouseUp -= ComboBoxItem_PreviewMouseUp;
                        comboBoxItem.MouseLeftButtonDown -= ComboBoxItem_MouseLeftButtonDown;
                        comboBoxItem.PreviewMouseUp += ComboBoxItem_PreviewMouseUp;
                        comboBoxItem.MouseLeftButtonDown += ComboBoxItem_MouseLeftButtonDown;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ComboBoxItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Example: open at time t and release over an item at t + 120 ms, and the mouse-up is
            // marked handled; at t + 350 ms it goes through.
            if ((DateTime.Now - _dropDownOpenedTime).TotalMilliseconds < ClickDelayMs)
            {
                e.Handled = true;
            }
        }

        private void ComboBoxItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ComboBoxItem item)
            {
                // An item container's DataContext is its data item, so the pressed row becomes the
                // selection and the list closes before the normal mouse-up selection runs.
                SelectedItem = item.DataContext;
                IsDropDownOpen = false;
                e.Handled = true;
            }
        }

        private void Txt_OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Sends true on gaining focus; Txt_OnLostFocus sends false.
            InputFocusedCommand?.Execute(true);

            if (IsFocusedSelectedAll)
            {
                // SelectAll is queued on the dispatcher so it runs after the focus change
                // completes.
                TextBox txt = sender as TextBox;

                //异步处理
                txt?.Dispatcher.BeginInvoke(new Action(() => { txt.SelectAll(); }));
            }
        }

        private void Txt_OnLostFocus(object sender, RoutedEventArgs e)
        {
            InputFocusedCommand?.Execute(false);
        }

        private void Txt_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            //在文本框改变的情况下同时更改SelectedItem的内容
            Text = (sender as TextBox)?.Text;
        }
    }
}
