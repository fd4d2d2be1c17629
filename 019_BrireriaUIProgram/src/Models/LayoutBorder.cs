/*
 * Rectangle given as percentage position and size, without change notification.
 */
namespace Brireria.UI.Program.Models;

public class LayoutBorder
{
    public double PercentX { get; set; }
    public double PercentY { get; set; }
    public double PercentWidth { get; set; }
    public double PercentHeight { get; set; }
}
