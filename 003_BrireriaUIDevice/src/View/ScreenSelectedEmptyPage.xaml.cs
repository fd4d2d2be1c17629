/*
 * Code-behind for an empty-selection lifecycle page that only loads its XAML markup.
 */
using System.Windows.Controls;
using Brireria.UI.Common.Component.Lifecycle;

namespace Brireria.UI.Device.View
{
    public partial class ScreenSelectedEmptyPage : LifecyclePage
    {
        public ScreenSelectedEmptyPage()
        {
            InitializeComponent();
        }
    }
}
