// Stand-in for the WPF.UI.Toolkit library, written from the program's callers; the library itself
// is not served by any registry here.
namespace WPF.UI.Toolkit.Controls.ItemsControls;

public class VirtualizingWrapPanelGridSelectionChangedEventArgs : EventArgs
{
    public VirtualizingWrapPanelGridSelectionChangedEventArgs(IReadOnlyList<object> selectedItems)
    {
        SelectedItems = selectedItems;
    }

    /// <summary>All items selected now, in the order they were selected.</summary>
    public IReadOnlyList<object> SelectedItems { get; }
}
