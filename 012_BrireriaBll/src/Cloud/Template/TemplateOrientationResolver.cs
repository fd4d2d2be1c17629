/*
 * Classifies a canvas as landscape, portrait or square by which of 16:9, 9:16 or 1:1 its
 * width-to-height ratio lies closest to.
 */
using System;

namespace Brireria.BLL.Cloud.Template
{
    /// <summary>
    /// 根据画布宽高判定横竖版
    /// </summary>
    public static class TemplateOrientationResolver
    {
        public const string Landscape = "landscape";
        public const string Portrait = "portrait";
        public const string Square = "square";

        // 常见分辨率比例（横屏 16:9、竖屏 9:16、方形 1:1）
        private const double LandscapeRatio = 16.0 / 9.0; // 1.7777
        private const double PortraitRatio = 9.0 / 16.0;  // 0.5625
        private const double SquareRatio = 1.0;

        public static string Resolve(int canvasWidth, int canvasHeight)
        {
            if (canvasWidth <= 0 || canvasHeight <= 0)
            {
                return Landscape; // 兜底默认横屏
            }

            double ratio = (double)canvasWidth / canvasHeight;

            // 动态差值匹配：寻找最接近的标准比例
            double diffLandscape = Math.Abs(ratio - LandscapeRatio);
            double diffPortrait = Math.Abs(ratio - PortraitRatio);
            double diffSquare = Math.Abs(ratio - SquareRatio);

            // Ties go to landscape, then portrait. A 4:3 canvas has a ratio of 1.333, which is
            // 0.333 from square and 0.444 from 16:9, so it is square. The square band runs from
            // about 0.78 to 1.39.
            if (diffLandscape <= diffPortrait && diffLandscape <= diffSquare)
            {
                return Landscape;
            }
            else if (diffPortrait <= diffLandscape && diffPortrait <= diffSquare)
            {
                return Portrait;
            }
            else
            {
                return Square;
            }
        }
    }
}
