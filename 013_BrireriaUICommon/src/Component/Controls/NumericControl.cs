/*
 * Templated numeric control whose Value is rounded and clamped by NumericValueRule through WPF
 * coercion, whenever it is set or the range changes. Typed text reaches Value only through
 * CommitText, on Enter, on focus loss or before a step. ShowValue rewrites the text box from Value
 * after each commit or change. The template parts are found in OnApplyTemplate; until then the
 * control has no text box and text operations do nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 整数输入框，带上下调节按钮（模板见 Themes/Generic.xaml）。
/// Value 总在 [MinValue, MaxValue] 内；输入在失去焦点或回车时提交，无法解析时恢复为当前值；
/// 上下按钮和方向键按 Increment 增减。
/// </summary>
[TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_UpButton", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_DownButton", Type = typeof(ButtonBase))]
public class NumericControl : Control
{
    /// <summary>
    /// Binds two-way by default; every set passes through CoerceToRange, and a real change
    /// refreshes the text.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericControl),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceToRange));

    /// <summary>
    /// The default bounds are the full double range, so Value is only rounded until limits are set.
    /// </summary>
    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(NumericControl),
            new PropertyMetadata(double.MinValue, OnRangeChanged));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(NumericControl),
            new PropertyMetadata(double.MaxValue, OnRangeChanged));

    /// <summary>
    /// Step size for the buttons and arrow keys; it can be negative or zero.
    /// </summary>
    public static readonly DependencyProperty IncrementProperty =
        DependencyProperty.Register(nameof(Increment), typeof(double), typeof(NumericControl), new PropertyMetadata(1d));

    /// <summary>
    /// Null until a template with PART_TextBox is applied; every use checks for null.
    /// </summary>
    private TextBox _textBox;

    static NumericControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericControl), new FrameworkPropertyMetadata(typeof(NumericControl)));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double MinValue
    {
        get => (double)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    public double MaxValue
    {
        get => (double)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    public double Increment
    {
        get => (double)GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    /// <summary>
    /// 保留的小数位数
    /// </summary>
    protected virtual int DecimalPlaces => 0;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Unhooks the previous text box, so a re-applied template does not leave the old one
        // committing values.
        if (_textBox != null)
        {
            _textBox.LostFocus -= OnTextBoxLostFocus;
            _textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
        }

        _textBox = GetTemplateChild("PART_TextBox") as TextBox;
        if (_textBox != null)
        {
            _textBox.LostFocus += OnTextBoxLostFocus;
            _textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
        }
        if (GetTemplateChild("PART_UpButton") is ButtonBase up)
        {
            up.Click += (_, _) => Step(1);
        }
        if (GetTemplateChild("PART_DownButton") is ButtonBase down)
        {
            down.Click += (_, _) => Step(-1);
        }
        // Shows the current Value in the new text box right away.
        ShowValue();
    }

    private void Step(int direction)
    {
        // Commits typed text first, so a step starts from what the user typed: text "7" with Value
        // 5 and Up gives 8.
        CommitText();
        // The sum is coerced: with MaxValue 10 and Value 10, Up gives 11, which is stored as 10.
        Value += direction * Increment;
        // Needed when coercion leaves Value unchanged, because no change callback fires then and
        // the text would not be rewritten.
        ShowValue();
    }

    private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        CommitText();
    }

    private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                CommitText();
                break;
            case Key.Up:
                Step(1);
                // Marked handled so the arrow key does not also move the caret.
                e.Handled = true;
                break;
            case Key.Down:
                Step(-1);
                e.Handled = true;
                break;
        }
    }

    private void CommitText()
    {
        // Text that does not parse leaves Value unchanged.
        if (_textBox != null && NumericValueRule.TryParse(_textBox.Text, out var value))
        {
            Value = value;
        }
        // Always rewrites the text, so "abc" reverts to the current value and "2.6" shows as the
        // rounded "3".
        ShowValue();
    }

    private void ShowValue()
    {
        if (_textBox != null)
        {
            // With 0 decimals the format "0." prints whole numbers with no separator; with 2,
            // "0.##" prints 1.5 as "1.5" and 2 as "2". NaN shows empty.
            _textBox.Text = double.IsNaN(Value) ? string.Empty : Value.ToString("0." + new string('#', DecimalPlaces), CultureInfo.CurrentCulture);
        }
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((NumericControl)d).ShowValue();
    }

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Re-coerces the current Value, so narrowing the range pulls it inside: Value 50 becomes
        // 20 when MaxValue is set to 20.
        d.CoerceValue(ValueProperty);
    }

    private static object CoerceToRange(DependencyObject d, object baseValue)
    {
        var control = (NumericControl)d;
        // Uses the range and decimal places current at this moment, so a subclass's DecimalPlaces
        // also applies to values set through bindings.
        return NumericValueRule.Coerce((double)baseValue, control.MinValue, control.MaxValue, control.DecimalPlaces);
    }
}
