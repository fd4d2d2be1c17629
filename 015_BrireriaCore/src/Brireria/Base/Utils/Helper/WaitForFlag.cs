namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 阻塞等待回调线程置位的标志（原生接口的回调结果）
    /// </summary>
    public static class WaitForFlag
    {
        /// <summary>
        /// 每隔 intervalMs 毫秒检查一次 flag，直到 flag ≥ value（返回 true）或检查满 maxTimes 次（返回 false）。
        /// 不给次数时一直等待。
        /// </summary>
        public static bool WaitForSomeFlag(int value, ref int flag, int intervalMs = 100, int maxTimes = int.MaxValue)
        {
            for (int i = 0; i < maxTimes; i++)
            {
                if (Volatile.Read(ref flag) >= value)
                {
                    return true;
                }

                Thread.Sleep(intervalMs);
            }

            return Volatile.Read(ref flag) >= value;
        }
    }
}
