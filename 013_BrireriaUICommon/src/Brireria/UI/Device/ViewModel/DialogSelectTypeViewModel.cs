/*
 * Extends the confirm dialog view model with a list of choices and the current selection.
 * SetSeeting fills in both and wraps the caller's confirm callback so that it receives the
 * selection.
 */
using System.Collections.ObjectModel;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Device.ViewModel;

/// <summary>
/// 单选弹窗（DialogSelectTypeWindow）的视图模型：在确认弹窗的基础上列出若干选项，
/// 确认时把选中的选项交给回调。默认选中第一项。
/// </summary>
public class DialogSelectTypeViewModel : DialogBoxViewModel
{
    private ObservableCollection<DialogSelectedItem> _items = new();
    private DialogSelectedItem _selectedItem;

    public ObservableCollection<DialogSelectedItem> Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public DialogSelectedItem SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
    }

    public void SetSeeting(DialogType dialogType, string content, ObservableCollection<DialogSelectedItem> items,
        Action<DialogSelectedItem> confirmCallback = null, Action cancelCallback = null)
    {
        SetDialogType(dialogType, content);
        // Null items become an empty list; SelectedItem is then null.
        Items = items ?? new ObservableCollection<DialogSelectedItem>();
        SelectedItem = Items.FirstOrDefault();
        // SelectedItem is read when confirm runs, not now, so the user's final choice is passed; a
        // null confirmCallback makes confirm do nothing extra.
        ConfirmCallback = () => confirmCallback?.Invoke(SelectedItem);
        // Replaces any cancel callback set before.
        CancelCallback = cancelCallback;
    }

    /// <summary>
    /// 一个选项
    /// </summary>
    public class DialogSelectedItem
    {
        public int Index { get; set; }

        public string Content { get; set; }
    }
}
