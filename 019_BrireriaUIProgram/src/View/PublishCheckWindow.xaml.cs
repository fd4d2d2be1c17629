/*
 * User control that loads its XAML and binds to a PublishCheckWindowVM it creates itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel;


namespace Brireria.UI.Program.View
{
    public partial class PublishCheckWindow : System.Windows.Controls.UserControl
    {
        public PublishCheckWindowVM ViewModel { get; set; }
        public PublishCheckWindow()
        {
            this.InitializeComponent();
            // Assigning ViewModel later does not update DataContext, so bindings keep the first
            // instance.
            this.ViewModel = new PublishCheckWindowVM();
            this.DataContext = this.ViewModel;
        }
    }
}
