/*
 * Window code-behind that loads its XAML and sets a fresh prompt view model with no callback.
 */
using System.Windows;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Common.View;

/// <summary>
/// 输入提示框；调用方通过 DataContext（GeneralPromptBoxViewModel）设置标题、初值、校验和回调。
/// </summary>
public partial class GeneralPromptBox : Window
{
    public GeneralPromptBox()
    {
        InitializeComponent();
        DataContext = new GeneralPromptBoxViewModel(null);
    }
}
