/*
 * Disposable web-view handle that reports whether it is initialized and can stop or clear its
 * source.
 */
namespace Brireria.UI.Cloud.AIAgent;

public interface IAiAgentWebViewHandle : IDisposable
{
    bool IsInitialized { get; }

    void Stop();
    void ClearSource();
}
