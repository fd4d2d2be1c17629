/*
 * Shows a number prompt window with a GeneralNumberPromptBoxViewModel. When given an owner, the
 * window becomes resizable and matches the owner's current size; otherwise owner, resize mode and
 * size are left unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Common.View;

public partial class GeneralNumberPromptBox : Window
{
    public GeneralNumberPromptBox(Window? owner = null)
    {
        InitializeComponent();

        if (owner != null)
        {
            Owner = owner;
            ResizeMode = ResizeMode.CanResize;
            Width = owner.ActualWidth;
            Height = owner.ActualHeight;
        }

        DataContext = new GeneralNumberPromptBoxViewModel();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
