/*
 * Combo box fed by the shared font list view of CustomFontManager; it refreshes that view each
 * time its drop-down opens.
 */
using System.Windows.Controls;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 文本编辑器的字体下拉框：列出编辑器字体列表（CustomFontManager.AllFontList）；项模板（显示名、删除加入的字体）由使用它的视图给出。
/// </summary>
public class TextEditFontComboBox : ComboBox
{
    public TextEditFontComboBox()
    {
        ItemsSource = CustomFontManager.Instance.FontListView;
        // 按键查找仍按显示名
        TextSearch.SetTextPath(this, nameof(TerminalFontInfo.FontDisplayName));
    }

    /// <summary>
    /// 字体列表是普通 List，加入或删除字体不发通知：展开时按列表当前内容刷新。
    /// </summary>
    protected override void OnDropDownOpened(EventArgs e)
    {
        // Refreshes before base opens the drop-down, so added or removed fonts show in the list
        // being opened.
        Items.Refresh();
        base.OnDropDownOpened(e);
    }
}
