/*
 * Groups page error records under one playlist's uuid and name. Both strings start empty, and
 * PageErrors starts as an empty observable collection.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.ProgramCheck.Models
{
    public class ScheduleErrorData
    {
        public ScheduleErrorData()
        {
            PageErrors = new ObservableCollection<PageErrorData>();
        }

        public string PlayListUuid { get; set; } = string.Empty;

        public string PlayListName { get; set; } = string.Empty;

        public ObservableCollection<PageErrorData> PageErrors { get; set; }
    }
}
