namespace Config;

/// <summary>
/// 预览渲染失败事件载荷。
/// </summary>
public sealed class UceRenderFailurePayload
{
    /// <summary>
    /// Values are stored as given. IsRenderThreadFailure compares HResult with 0x88980406, which
    /// needs an unchecked cast because it exceeds int.MaxValue; as an int it reads -2003303418.
    /// </summary>
    public UceRenderFailurePayload(int burstCount, int hResult, string errorName)
    {
        BurstCount = burstCount;
        HResult = hResult;
        ErrorName = errorName;
    }

    /// <summary>
    /// 本次上报的失败次数。
    /// </summary>
    public int BurstCount { get; }

    /// <summary>
    /// 触发本次发布的原始 HRESULT。
    /// </summary>
    public int HResult { get; }

    /// <summary>
    /// HResult 的人类可读名称，便于日志定位。
    /// </summary>
    public string ErrorName { get; }

    /// <summary>
    /// 是否为渲染线程失败（UCEERR_RENDERTHREADFAILURE）。
    /// </summary>
    public bool IsRenderThreadFailure => HResult == unchecked((int)0x88980406);
}
