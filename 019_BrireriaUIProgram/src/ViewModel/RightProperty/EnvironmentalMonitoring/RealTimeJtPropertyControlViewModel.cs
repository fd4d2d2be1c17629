/*
 * Sets the panel to JT mode on construction and offers a command that copies the main text font
 * size onto the value and unit text. The command does nothing when no media is loaded.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.RightProperty.EnvironmentalMonitoring
{
    /// <summary>
    /// JT 显示屏实时组件属性面板。
    /// </summary>
    public class RealTimeJtPropertyControlViewModel : RealTimePropertyControlViewModel
    {
        public RealTimeJtPropertyControlViewModel()
        {
            IsJt = true;
        }

        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public ICommand JtFontSizeChangeCommand => new DelegateCommand<object>(res =>
        {
            if (MediaInfo == null)
            {
                return;
            }

            MediaInfo.ValueTextInfo.Font.Size = MediaInfo.TextInfo.Font.Size;
            MediaInfo.UnitTextInfo.Font.Size = MediaInfo.TextInfo.Font.Size;
        }, arg => true);
    }
}
