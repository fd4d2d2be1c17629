namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览窗口的渲染模式（CreateWindow / setWindowRenderSize / SetRenderMode 的 renderMode 参数）
    /// </summary>
    public static class RenderWidget
    {
        /// <summary>
        /// GPU：共享纹理直接呈现
        /// </summary>
        public const int MODE_DIRECT = 0;

        /// <summary>
        /// CPU：渲染器回传 BGRA 帧数据
        /// </summary>
        public const int MODE_QT = 1;
    }
}
