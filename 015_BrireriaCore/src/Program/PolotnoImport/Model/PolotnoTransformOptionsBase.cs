namespace Brireria.Core.Program.PolotnoImport.Model;

/// <summary>新版 Polotno API 的通用选项基类。</summary>
public abstract class PolotnoTransformOptionsBase
{
    /// <summary>取消令牌；默认 <see cref="CancellationToken.None"/>。</summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>进度回调，可选。</summary>
    public IProgress<PolotnoTransformProgress>? Progress { get; init; }
}
