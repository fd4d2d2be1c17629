/*
 * Web-page panel with IsJt set. Its OnSetWidgetData replaces the base version without calling it,
 * so no metadata or refresh period is loaded and the base handlers are never attached. Instead, a
 * single handler saves each widget change and runs the program check when DataSource changes.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Utils.Helper;
using System.Windows;

namespace Brireria.UI.Program.ViewModel.RightProperty.HTML
{
    public class JtHtmlPropertyViewModel : HtmlPropertyViewModel
    {
        public JtHtmlPropertyViewModel()
        {
            IsJt = true;
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            if (value == null)
            {
                return;
            }
            if (SelectWidget != null)
            {
                // Line breaks are removed unconditionally, since Replace leaves a string without
                // them unchanged.
                SelectWidget.DataSource = SelectWidget.DataSource.Replace("\r\n", "");
            }
            // Removing before adding keeps one subscription when the same widget is selected
            // again.
            value.PropertyChanged -= SelectWidgetPropertyChanged;
            value.PropertyChanged += SelectWidgetPropertyChanged;
            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_Html"), value.ZOrder);
        }

        private void SelectWidgetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            bool isToCheckProgram = false;
            if (e.PropertyName == "DataSource")
            {
                isToCheckProgram = true;
            }
            SaveWidgetData();
            if (isToCheckProgram)
            {
                ProgramCheckAction?.Invoke();
            }
        }
    }
}
