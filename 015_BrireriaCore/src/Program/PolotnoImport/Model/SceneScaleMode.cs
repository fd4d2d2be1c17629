namespace Brireria.Core.Program.PolotnoImport.Model
{
    /// <summary>
    /// FitWidth and FitHeight keep the aspect ratio, so the other axis may overflow or leave space.
    /// </summary>
    public enum SceneScaleMode
    {
        Contain,
        Stretch,
        /// <summary>
        /// 按宽度等比缩放，保证节目水平方向铺满。
        /// </summary>
        FitWidth,

        /// <summary>
        /// 按高度等比缩放，保证节目垂直方向铺满。
        /// </summary>
        FitHeight
    }
}
