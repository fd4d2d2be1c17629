using Brireria.Core.Program.ProgramCheck.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.View
{
   public class PublishCheckError :System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
   {
        private bool _contentLoaded;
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
        
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.11.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/UI.Program;component/view/publishcheckerror.xaml", System.UriKind.Relative);

            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.DeleteButton_Click);
                    return;
                case 2:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.IgnoreButton_Click);
                    return;
                default:
                    this._contentLoaded = true;
                    return;
            }
        }
    }
}
