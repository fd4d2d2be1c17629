/*
 * View model for a selectable list entry with an index, text context and selection flag; each
 * setter notifies through SetProperty.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.Models;

public class JtProtocolModel : ViewModelBase
{
   private int _index;
    public int Index { get => _index; set => SetProperty(ref _index, value); }

    private string _context;
    public string Context { get => _context; set => SetProperty(ref _context, value); }

    private bool _isSelected;

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
