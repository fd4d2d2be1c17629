using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Brireria.UI.Common.Helper;

/// <summary>
/// Helper class for creating consistent popup placement callbacks
/// </summary>
public static class PopupPlacementHelper
{
    /// <summary>
    /// Gets the DPI scaling factor for the current display context
    /// </summary>
    /// <param name="visual">Visual element to get DPI from</param>
    /// <returns>DPI scaling factor (1.0 = 100%, 1.25 = 125%, etc.)</returns>
    public static double GetDpiScale(Visual visual)
    {
        var source = PresentationSource.FromVisual(visual);
        // M11 is the horizontal device scale. Without a presentation source, e.g. before the
        // element is shown, it falls back to 1.0.
        return source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
    }

    /// <summary>
    /// Creates a popup placement callback that aligns the popup's right edge with the target's right edge
    /// and positions it below the target.
    /// </summary>
    /// <param name="rightGap">Additional horizontal offset from the target's right edge (positive = further right)</param>
    /// <param name="verticalOffset">Vertical spacing between target bottom and popup top</param>
    /// <returns>CustomPopupPlacementCallback for popup positioning</returns>
    public static CustomPopupPlacementCallback CreateRightAlignBelowCallback(double rightGap = 0, double verticalOffset = 8)
    {
        // Offsets are relative to the target's top-left. Popup width 200, target width 80, gap 0
        // gives x = -120, aligning right edges.
        return (popupSize, targetSize, offset) => new[]
        {
            new CustomPopupPlacement(
                new Point(-popupSize.Width + targetSize.Width + rightGap, targetSize.Height + verticalOffset),
                PopupPrimaryAxis.Vertical)
        };
    }

    /// <summary>
    /// Creates a popup placement callback that aligns the popup's right edge with the target's right edge
    /// and positions it above the target.
    /// </summary>
    /// <param name="rightGap">Additional horizontal offset from the target's right edge (positive = further right)</param>
    /// <param name="verticalOffset">Vertical offset of the popup bottom from the target top (positive = lower)</param>
    /// <returns>CustomPopupPlacementCallback for popup positioning</returns>
    public static CustomPopupPlacementCallback CreateRightAlignAboveCallback(double rightGap = 0, double verticalOffset = 8)
    {
        // y = -popupSize.Height puts the popup bottom at the target top. Height 150 with offset 8
        // gives -142, overlapping the target by 8.
        return (popupSize, targetSize, offset) => new[]
        {
            new CustomPopupPlacement(
                new Point(-popupSize.Width + targetSize.Width + rightGap, -popupSize.Height + verticalOffset),
                PopupPrimaryAxis.Vertical)
        };
    }

    /// <summary>
    /// Creates a popup placement callback that positions the popup above the target with horizontal offset.
    /// Useful for fixed-width popups that need consistent positioning.
    /// </summary>
    /// <param name="horizontalOffset">Horizontal offset from target left edge (positive = right, negative = left)</param>
    /// <param name="verticalOffset">Vertical spacing between target top and popup bottom (positive = further up)</param>
    /// <param name="dpiVisual">Optional visual element to get DPI scaling from. If null, uses offset as-is.</param>
    /// <returns>CustomPopupPlacementCallback for popup positioning</returns>
    public static CustomPopupPlacementCallback CreatePositionAboveCallback(double horizontalOffset, double verticalOffset = 0, Visual dpiVisual = null)
    {
        // Only horizontalOffset is scaled, once at creation. For example, 100 at 125% becomes 125,
        // and later DPI changes are not picked up.
        if (dpiVisual != null)
        {
            horizontalOffset *= GetDpiScale(dpiVisual);
        }

        // Here a positive verticalOffset lifts the popup higher, the opposite sign to
        // CreateRightAlignAboveCallback.
        return (popupSize, targetSize, offset) => new[]
        {
            new CustomPopupPlacement(
                new Point(horizontalOffset, -popupSize.Height - verticalOffset),
                PopupPrimaryAxis.Vertical)
        };
    }
}
