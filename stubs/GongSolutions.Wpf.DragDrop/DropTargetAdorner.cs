// Stand-in for GongSolutions.Wpf.DragDrop, written from the program's callers; the library itself
// is not served by any registry here.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Base of the adorners that mark where a drop will land; subclasses draw in OnRender.
/// </summary>
public abstract class DropTargetAdorner : Adorner
{
    protected DropTargetAdorner(UIElement adornedElement, IDropInfo dropInfo) : base(adornedElement)
    {
        DropInfo = dropInfo;
        IsHitTestVisible = false;
    }

    public IDropInfo DropInfo { get; set; }

    public Pen Pen { get; set; } = new Pen(Brushes.Gray, 2.0);
}
