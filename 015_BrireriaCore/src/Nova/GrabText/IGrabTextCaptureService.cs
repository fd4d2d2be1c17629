using System;
using System.Threading;
using System.Threading.Tasks;

namespace Nova.GrabText
{
    /// <summary>
    /// grabtext 截取服务(便于替换为测试实现)。
    /// </summary>
    public interface IGrabTextCaptureService
    {
        Task<GrabTextResult> CaptureAsync(
            GrabTextRequest request,
            IProgress<GrabTextProgress>? progress = null,
            CancellationToken cancellationToken = default);
    }
}
