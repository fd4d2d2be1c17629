/*
 * Describes one offending item by its widget container and widget ids, plus a type, file name and
 * path that start empty.
 */
using System;

namespace Brireria.Core.Program.ProgramCheck.Models;

public class SingleErrorData
{
    public SingleErrorData()
    {
        Type = "";
        FileName = "";
        FilePath = "";
    }
    public Guid WidgetContainerUuid { get; set; }

    public Guid WidgetUuid { get; set; }
    public string Type { get; set; }

    public string FileName { get; set; }

    public string FilePath { get; set; }
}
