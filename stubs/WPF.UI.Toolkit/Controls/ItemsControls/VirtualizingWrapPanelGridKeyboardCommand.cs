// Stand-in for the WPF.UI.Toolkit library, written from the program's callers; the library itself
// is not served by any registry here.
namespace WPF.UI.Toolkit.Controls.ItemsControls;

public enum VirtualizingWrapPanelGridKeyboardCommand
{
    /// <summary>Ctrl+A.</summary>
    SelectAll,

    /// <summary>The Delete key.</summary>
    DeleteSelected,
}
