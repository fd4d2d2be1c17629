/*
 * Wraps drag-item data for a widget tab in a checkable view model, and exposes a command that
 * publishes "AddMediaToScreenMessage" with this item as the payload through the shared message
 * center.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.Models;

public abstract class AbsDragWidgetItem : ViewModelBase
{
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}

public class DragWidgetItem<T> : AbsDragWidgetItem where T : DragItemData
{
    public WidgetTabType Type { get; }
    public T ItemData { get; }

    public DragWidgetItem(WidgetTabType type, T data)
    {
        Type = type;
        ItemData = data;
    }

    /// <summary>
    /// Each get builds a new command, and its can-execute check always returns true.
    /// </summary>
    public System.Windows.Input.ICommand WidgetAddToScreenCommand { get => new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object>(OnWidgetAddToScreen, arg => true); }

    private void OnWidgetAddToScreen(object obj)
    {
        global::Base.MessageCenter.MessageCenter.Instance.Publish(this,
                        new global::Base.MessageCenter.MessageEventArgs("AddMediaToScreenMessage", this));
    }
}
