/*
 * Header area of the document tab, exposing two dependency properties so XAML can bind the import
 * command and switch the import button to icon-only.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// 文档页签的页签头操作区：导入按钮
    /// </summary>
    public partial class OfficeFilterControl : StackPanel
    {
        public OfficeFilterControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to null, so without a binding the import button has no command.
        /// </summary>
        public static readonly DependencyProperty ImportCommandProperty =
            DependencyProperty.Register(nameof(ImportCommand), typeof(System.Windows.Input.ICommand), typeof(OfficeFilterControl), new FrameworkPropertyMetadata(null));

        /// <summary>导入命令</summary>
        public System.Windows.Input.ICommand ImportCommand
        {
            // The as cast means a value that is not an ICommand reads back as null rather than
            // throwing.
            get => GetValue(ImportCommandProperty) as System.Windows.Input.ICommand;
            set => SetValue(ImportCommandProperty, value);
        }

        /// <summary>
        /// Defaults to false, so the button shows its full content until a binding sets it.
        /// </summary>
        public static readonly DependencyProperty IsImportIconOnlyProperty =
            DependencyProperty.Register(nameof(IsImportIconOnly), typeof(bool), typeof(OfficeFilterControl), new FrameworkPropertyMetadata(false));

        /// <summary>页签头宽度不足时导入按钮只显示图标</summary>
        public bool IsImportIconOnly
        {
            get => (bool)GetValue(IsImportIconOnlyProperty);
            set => SetValue(IsImportIconOnlyProperty, value);
        }
    }
}
