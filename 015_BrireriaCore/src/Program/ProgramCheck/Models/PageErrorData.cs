/*
 * Groups the publish-check errors of one page, identified by schedule, playlist and scene ids and
 * a page name. Errors starts empty and raises change notifications.
 */
using System;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.ProgramCheck.Models;

public class PageErrorData
{
    public PageErrorData()
    {
        Errors = new ObservableCollection<ErrorContent>();
    }

    public string ScheduleUuid { get; set; }

    public string PlayListUuid { get; set; }
    
    public Guid SceneUuid { get; set; }
    
    public string PageName { get; set; }

    public ObservableCollection<ErrorContent> Errors { get; set; }
}
