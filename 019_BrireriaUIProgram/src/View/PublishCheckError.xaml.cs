/*
 * Handles the delete and ignore buttons on an error entry. Each handler reads the clicked button's
 * DataContext as an ErrorContent and invokes the matching callback, passing that error. A
 * non-button sender, another DataContext type or an unset callback does nothing.
 */
using Brireria.Core.Program.ProgramCheck.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View
{
   public partial class PublishCheckError : System.Windows.Controls.UserControl
   {
        public PublishCheckError()
        {
            this.InitializeComponent();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            var btn = sender as Button;
            if (btn == null) return;
            var error = btn.DataContext as ErrorContent;
            if (error== null) return;
            // The error itself is passed in, so one shared callback can tell which entry was
            // clicked.
            error.DeleteAction?.Invoke(error);
        }

        private void IgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null) return;
            var btn = sender as Button;
            if (btn == null) return;
            var error = btn.DataContext as ErrorContent;
            if (error == null) return;
            error.IngoreAction?.Invoke(error);
        }
    }
}
