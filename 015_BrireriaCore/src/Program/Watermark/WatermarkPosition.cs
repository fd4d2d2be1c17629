/*
 * Four corner placements for a watermark, listed clockwise from top left.
 */
namespace Brireria.Core.Program.Watermark
{
    public enum WatermarkPosition
    {
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft,
    }
}
