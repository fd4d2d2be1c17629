namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 等待异步回调置位标志（0 为未完成，回调置 1 成功、2 失败等）。
/// </summary>
public static class WaitForFlag
{
    /// <summary>
    /// 轮询直到 flag 不小于 targetFlag（失败码也结束等待）。maxCount &lt;= 0 时不限次数。
    /// 在超时前结束返回 true。
    /// </summary>
    public static bool WaitForSomeFlag(int targetFlag, ref int flag, int intervalMs = 100, int maxCount = 0)
    {
        int count = 0;
        while (Volatile.Read(ref flag) < targetFlag)
        {
            if (maxCount > 0 && count >= maxCount)
            {
                return false;
            }
            Thread.Sleep(intervalMs);
            count++;
        }
        return true;
    }
}
