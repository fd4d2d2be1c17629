namespace Brireria.Core.Program.Models.Enums
{
    /// <summary>
    /// Implicit values are NoneBorder 0, ColorBorder 1, PatternBorder 2.
    /// </summary>
    public enum BorderType
    {
        /// <summary>
        ///  无边框
        /// </summary>
        NoneBorder,
        /// <summary>
        /// 颜色边框
        /// </summary>
        ColorBorder,
        /// <summary>
        /// 图形边框
        /// </summary>
        PatternBorder
    }
}
