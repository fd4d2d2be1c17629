using System.Windows.Controls;
using Brireria.UI.RealTimeDebug.ViewModel;
using Brireria.UI.Toolsmenu.View;

namespace Brireria.UI.RealTimeDebug.View
{
    /// <summary>
    /// 实时调试页：承载调试工具页（DebugToolsView），DataContext 为 DebugPageViewMode
    /// </summary>
    public partial class DebugPage : Page
    {
        public DebugPage()
        {
            InitializeComponent();
            // The work shell casts the DataContext to DebugPageViewMode when it shows the cached page again.
            var viewModel = new DebugPageViewMode();
            DataContext = viewModel;
            // The hosted page keeps its own lifecycle: it loads and unloads with this page.
            DebugToolsFrame.Content = new DebugToolsView { DataContext = viewModel.DebugTools };
        }
    }
}
