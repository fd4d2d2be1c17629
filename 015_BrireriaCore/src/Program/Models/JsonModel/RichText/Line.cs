/*
 * An ordered, change-notifying list of styled segments forming one line, empty by default.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 段落中的一行
    /// </summary>
    public class Line
    {
        public ObservableCollection<Seg> Segs { get; set; } = new ObservableCollection<Seg>();
    }
}
