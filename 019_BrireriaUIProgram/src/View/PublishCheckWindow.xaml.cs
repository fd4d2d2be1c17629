using System;
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel;


namespace Brireria.UI.Program.View
{
    public class PublishCheckWindow :  System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        internal System.Windows.Controls.Border CustomTitleBar;
        private bool _contentLoaded;
        public PublishCheckWindowVM ViewModel { get; set; }
        public PublishCheckWindow()
        {
            this.InitializeComponent();
            this.ViewModel = new PublishCheckWindowVM();
            this.DataContext = this.ViewModel;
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
            System.Uri resourceLocater = new System.Uri("/UI.Program;component/view/publishcheckwindow.xaml", System.UriKind.Relative);

            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.11.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {

            if (connectionId == 1)
            {
                this.CustomTitleBar = ((System.Windows.Controls.Border)(target));
            }
            else
            {
                this._contentLoaded = true;
            }
        }
    }
}
