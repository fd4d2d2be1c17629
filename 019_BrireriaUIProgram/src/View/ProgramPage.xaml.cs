/*
 * Code-behind for a lifecycle-aware page whose constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View
{
	/// <summary>
	/// ProgramPage.xaml 的交互逻辑
	/// </summary>
	public partial class ProgramPage : Brireria.UI.Common.Component.Lifecycle.LifecyclePage, System.Windows.Markup.IComponentConnector
	{
		public ProgramPage()
		{
			this.InitializeComponent();
		}
	}
}
