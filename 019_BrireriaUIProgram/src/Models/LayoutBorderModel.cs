/*
 * Named group of LayoutBorder rectangles; the list stays null until assigned.
 */
using Brireria.Base.Uitls.Models;
using System.Collections.Generic;

namespace Brireria.UI.Program.Models;

public class LayoutBorderModel
{
    public List<LayoutBorder> LayoutBorders { get; set; }
    public string Name { get; set; }
}
