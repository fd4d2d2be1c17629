namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 时长换算
    /// </summary>
    public static class DurationExtensions
    {
        /// <summary>
        /// 时长的毫秒数（舍去不足 1 毫秒的部分）
        /// </summary>
        public static int ConverteToMillSecond(this TimeSpan duration)
        {
            return (int)duration.TotalMilliseconds;
        }
    }
}
