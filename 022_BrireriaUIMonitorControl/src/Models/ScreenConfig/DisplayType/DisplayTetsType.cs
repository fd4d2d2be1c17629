/*
 * Lists the self-test pattern types. The view passes each value as its number in text form, so the
 * declared order fixes what each number means.
 */
namespace Brireria.UI.MonitorControl.Models.ScreenConfig.DisplayType
{
    /// <summary>
    /// 自测画面类型（视图以数字文本作为命令参数传入）：纯色、横向/纵向渐变、网格
    /// </summary>
    public enum DisplayTetsType
    {
        /// <summary>
        /// Red is 0 and LeftBottomToRightTopGrid is 18. Inserting or reordering members changes the
        /// numbers the view sends.
        /// </summary>
        Red,
        Green,
        Blue,
        WathetBlue,
        Yellow,
        Purple,
        White,
        RedLRGradient,
        GreenLRGradient,
        BlueLRGradient,
        WhiteLRGradient,
        RedTBGradient,
        GreenTBGradient,
        BlueTBGradient,
        WhiteTBGradient,
        VerGrid,
        HorGrid,
        LeftTopToRightBottomGrid,
        LeftBottomToRightTopGrid,
    }
}
