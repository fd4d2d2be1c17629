/*
 * Fixed settings for the AI watermark overlay: window name, icon file, size and offset ratios,
 * minimum pixel size, native icon dimensions and display duration.
 */
namespace Brireria.Core.Program.Watermark
{
    public static class AiWatermarkConstants
    {
        public const string WindowName = "ai-watermark-window";

        public const string IconFileName = "AiWatermark.png";

        public const double SizeRatio = 0.03;

        public const int MinWatermarkSizePx = 1;

        public const double OffsetRatio = 0.5;
        
        public const double IconNativeWidth = 88d;
        /// <summary>
        /// The native icon aspect is 88:60, about 1.47 wide per unit of height.
        /// </summary>
        public const double IconNativeHeight = 60d;

        public const long OverlayDurationMs = 1000L;
    }
}
