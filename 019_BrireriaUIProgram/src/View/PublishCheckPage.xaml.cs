/*
 * User control code-behind that only loads its XAML content in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View
{
    public partial class PublishCheckPage : System.Windows.Controls.UserControl
    {
        public PublishCheckPage()
        {
            this.InitializeComponent();
        }
    }
}
