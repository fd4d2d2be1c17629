/*
 * Confirm sets DialogResult to true, which closes the window and makes ShowDialog return true.
 */
using System.Windows;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>「重新美化」参数窗；确认时 DialogResult 为 true，其余关闭均视为取消。</summary>
public partial class AiRebeautifyWindow : Window
{
    public AiRebeautifyWindow()
    {
        InitializeComponent();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
