/*
 * Holds one window's widgets in an observable collection that starts empty.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 窗口内容：窗口中的组件
    /// </summary>
    public class Contents
    {
        public ObservableCollection<WidgetData> Widgets { get; set; } = new ObservableCollection<WidgetData>();
    }
}
