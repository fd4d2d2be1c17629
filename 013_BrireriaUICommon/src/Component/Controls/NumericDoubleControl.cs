/*
 * Variant of NumericControl that rounds to two decimals and steps by 0.1.
 */
namespace Brireria.UI.Common.Component.Controls;

/// <summary>
/// 小数输入框：与 NumericControl 相同，保留两位小数，默认步长 0.1。
/// </summary>
public class NumericDoubleControl : NumericControl
{
    static NumericDoubleControl()
    {
        // Changes only the default; an explicit Increment still takes priority.
        IncrementProperty.OverrideMetadata(typeof(NumericDoubleControl), new System.Windows.PropertyMetadata(0.1));
    }

    protected override int DecimalPlaces => 2;
}
