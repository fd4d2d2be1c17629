/*
 * Code-behind for the U-disk play dialog, holding its settings as plain properties. On load it
 * copies PlayPassword and SelectedPath into the password and path boxes, and it keeps PlayPassword
 * in step as the password is typed. WindowTitle and ConfirmCommand are dependency properties so
 * they can be bound, and the folder picker reuses WindowTitle as its title.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Brireria.UI.Common.View
{
    /// <summary>
    /// U 盘播放：选择导出目录、播放方式与播放密码。确定时把窗口本身作为参数交给 ConfirmCommand。
    /// </summary>
    public partial class UDiskPlayWindow : Window
    {
        public static readonly DependencyProperty WindowTitleProperty =
            DependencyProperty.Register(nameof(WindowTitle), typeof(string), typeof(UDiskPlayWindow));

        public static readonly DependencyProperty ConfirmCommandProperty =
            DependencyProperty.Register(nameof(ConfirmCommand), typeof(ICommand), typeof(UDiskPlayWindow));

        public UDiskPlayWindow()
        {
            InitializeComponent();
        }

        public string WindowTitle
        {
            get => (string)GetValue(WindowTitleProperty);
            set => SetValue(WindowTitleProperty, value);
        }

        public ICommand ConfirmCommand
        {
            get => (ICommand)GetValue(ConfirmCommandProperty);
            set => SetValue(ConfirmCommandProperty, value);
        }

        /// <summary>即插即播</summary>
        public bool PlayMode { get; set; }

        /// <summary>拷贝播放</summary>
        public bool CopyMode { get; set; }

        public string PlayPassword { get; set; }

        public string SelectedPath { get; set; }

        /// <summary>
        /// Values assigned before the window loads appear in the controls, with null shown as
        /// empty.
        /// </summary>
        private void UDiskPlayWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            PasswordInput.Password = PlayPassword ?? string.Empty;
            PathTextBox.Text = SelectedPath ?? string.Empty;
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property, so it is copied out through this
        /// event rather than bound.
        /// </summary>
        private void PasswordInput_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            PlayPassword = PasswordInput.Password;
        }

        private void SelectPath_Click(object sender, RoutedEventArgs e)
        {
            // Single-folder picker; its FileName holds the chosen folder path.
            var dialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = false,
                Title = WindowTitle,
            };
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                // The chosen folder goes only into the path box. Cancelling leaves the box
                // unchanged, and SelectedPath is not assigned here.
                PathTextBox.Text = dialog.FileName;
            }
        }
    }
}
