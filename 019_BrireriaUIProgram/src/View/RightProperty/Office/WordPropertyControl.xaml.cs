using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty.Office;
/// <summary>
/// WordPropertyControl.xaml 的交互逻辑
/// </summary>
public partial class WordPropertyControl : UserControl
{
    /// <summary>
    /// The constructor only loads the layout; the controls bind to the view model.
    /// </summary>
    public WordPropertyControl()
    {
        InitializeComponent();
    }

}
