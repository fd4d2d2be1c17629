/*
 * Text box that checks each keystroke and paste against IpAddressInputRule, applied to the text as
 * it would look afterwards. It rejects anything that would break the rule, and reports the text
 * after every change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// IP 地址输入框：只接受 IpAddressInputRule 允许的文本；文本每次改变都以当前文本引发 IPValidated，
/// 由调用方判断是否为可用地址。
/// </summary>
public class IpAddressControl : TextBox
{
    public IpAddressControl()
    {
        VerticalContentAlignment = VerticalAlignment.Center;
        DataObject.AddPastingHandler(this, OnPasting);
    }

    public event EventHandler<string> IPValidated;

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        // Checks the whole would-be text: typing "." after "192.168" gives "192.168." and is
        // allowed, while "6" after "25" gives "256" and is refused.
        if (!IpAddressInputRule.IsPartialIpv4(TextAfterInput(e.Text)))
        {
            e.Handled = true;
        }
        base.OnPreviewTextInput(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // 空格不经过 PreviewTextInput
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        // Raised for every change, including ones made in code and an empty box.
        IPValidated?.Invoke(this, Text);
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        var pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string;
        // Non-text clipboard data gives null and is refused; surrounding whitespace is trimmed
        // before the check.
        if (pasted == null || !IpAddressInputRule.IsPartialIpv4(TextAfterInput(pasted.Trim())))
        {
            e.CancelCommand();
        }
    }

    private string TextAfterInput(string input)
    {
        // The selection is replaced by the input at SelectionStart, as typing over a selection
        // would.
        return Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input);
    }
}
