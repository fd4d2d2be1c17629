using System.Windows.Controls;
using Brireria.Core.Program.Helper;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 文本编辑器的字体下拉框：列出编辑器字体列表（CustomFontManager.AllFontList），显示字体的显示名。
/// </summary>
public class TextEditFontComboBox : ComboBox
{
    public TextEditFontComboBox()
    {
        DisplayMemberPath = nameof(TerminalFontInfo.FontDisplayName);
        ItemsSource = CustomFontManager.Instance.FontListView;
    }
}
