/*
 * Decides whether to offer an AI resize of a design onto a program canvas: only when all four
 * sizes are positive and the two aspect ratios differ.
 */
namespace Brireria.Core.TemplateAi
{
    /// <summary>
    /// 画布宽高比是否与设计稿一致判定：一致则不应走适配、不弹窗（规则序「比例判定」）。
    /// </summary>
    public sealed class AiResizeEligibilityCore : IAiResizeEligibilityCore
    {
        public bool ShouldOffer(int designWidth, int designHeight, int programWidth, int programHeight)
        {
            if (designWidth <= 0 || designHeight <= 0 || programWidth <= 0 || programHeight <= 0)
            {
                return false;
            }
            if (designWidth == programWidth && designHeight == programHeight)
            {
                return false;
            }
            if (AreAspectRatiosEqual(designWidth, designHeight, programWidth, programHeight))
            {
                return false;
            }
            return true;
        }

        private static bool AreAspectRatiosEqual(int dw, int dh, int pw, int ph)
        {
            // Ratios are compared by cross-multiplying in long, which avoids division rounding and
            // int overflow; e.g. 1920x1080 against 1280x720 gives 1920*720 = 1080*1280 = 1382400,
            // so nothing is offered.
            long leftProduct = (long)dw * (long)ph;
            long rightProduct = (long)dh * (long)pw;
            return leftProduct == rightProduct;
        }
    }
}
