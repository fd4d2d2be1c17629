/*
 * Pushes five NumericControl values to their binding sources when the paired slider is released by
 * drag end, left mouse up or key up, clamping each value into the control's range first. Separate
 * ValueChanged handlers keep the sliders on integers.
 */
using Brireria.UI.Common.Component.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Brireria.UI.Program.View.RightProperty;
/// <summary>
/// TextPropertyControl.xaml 的交互逻辑
/// </summary>
public partial class TextPropertyControl : UserControl
{
    public TextPropertyControl()
    {
        InitializeComponent();

        // Runs after InitializeComponent because the named fields are null until the XAML is
        // loaded.
        HookDeferCommitSlider(WordSpaceSlider, () => CommitNumericBinding(WordSpace));
        HookDeferCommitSlider(LineSpaceSlider, () => CommitNumericBinding(LineSpace));
        HookDeferCommitSlider(SkewSlider, () => CommitNumericBinding(Skew));
        HookDeferCommitSlider(RollingSpeedLevel, () => CommitNumericBinding(SpeedLevel));
        HookDeferCommitSlider(RollingSpeedPixel, () => CommitNumericBinding(SpeedPixel));
    }

    private static void HookDeferCommitSlider(Slider slider, Action commit)
    {
        // Passing true runs the handler even when DragCompleted has already been marked handled.
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => commit()), true);
        // A mouse release after a drag can fire both this and DragCompleted, so a commit may run
        // twice; the second only pushes the same clamped value.
        slider.PreviewMouseLeftButtonUp += (_, _) => commit();
        slider.KeyUp += (_, _) => commit();
    }

    private static void CommitNumericBinding(NumericControl numeric)
    {
        // A NaN value is left as it is and not pushed.
        if (numeric is null || double.IsNaN(numeric.Value))
            return;

        // For example, Value 120 with MaxValue 100 becomes 100 before the push; Math.Clamp throws
        // if MinValue exceeds MaxValue.
        var clamped = Math.Clamp(numeric.Value, numeric.MinValue, numeric.MaxValue);
        if (numeric.Value != clamped)
            numeric.Value = clamped;

        BindingOperations.GetBindingExpression(numeric, NumericControl.ValueProperty)?.UpdateSource();
    }

    private void WatermarkTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    /// <summary>
    /// Truncates to an integer, as the other slider handlers below do; the re-raised event then
    /// finds nothing to change.
    /// </summary>
    private void SpeedPixelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RollingSpeedPixel.Value = (int)RollingSpeedPixel.Value;
    }

    private void SpeedLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RollingSpeedLevel.Value = (int)RollingSpeedLevel.Value;
    }

    private void SkewSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SkewSlider.Value = (int)SkewSlider.Value;
    }

    private void LineSpaceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        LineSpaceSlider.Value = (int)LineSpaceSlider.Value;
    }

    private void WordSpaceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        WordSpaceSlider.Value = (int)WordSpaceSlider.Value;
    }

    private void StaticFontSize_check(object sender, RoutedEventArgs e)
    {

    }

    private void AutoFontSize_check(object sender, RoutedEventArgs e)
    {

    }
}
