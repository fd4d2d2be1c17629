namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 共享纹理推流结果
    /// </summary>
    public enum GpuPresentOutcome
    {
        Success,
        /// <summary>
        /// 句柄与尺寸都与当前绑定相同，沿用已有纹理
        /// </summary>
        SkippedDuplicate,
        /// <summary>
        /// 请求无效（句柄为 0 或尺寸无效）
        /// </summary>
        InvalidRequest,
        BindFailed,
    }
}
