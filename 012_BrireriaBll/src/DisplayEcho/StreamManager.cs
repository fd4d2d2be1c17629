/*
 * Holds process-wide streaming state in a lazily created singleton: the current media URI, a
 * display state, and one replaceable state-change handler.
 */
using System;

namespace Brireria.Bll.DisplayEcho;

/// <summary>
/// 流媒体监控服务单例
/// </summary>
public class StreamManager
{
    private static readonly Lazy<StreamManager> _lazy = new Lazy<StreamManager>(() => new StreamManager());
    private Uri? _mediaUri;
    private EventHandler<MediaDisplayState>? _onMediaDisplayStateChanged;

    /// <summary>
    /// 单例
    /// </summary>
    public static StreamManager Instance => _lazy.Value;

    private StreamManager()
    {
    }

    /// <summary>
    /// 当前媒体显示状态
    /// </summary>
    public MediaDisplayState DisplayState { get; set; }

    public EventHandler<MediaDisplayState> GetOnMediaDisplayStateChanged()
    {
        return _onMediaDisplayStateChanged;
    }

    public void SetOnMediaDisplayStateChanged(EventHandler<MediaDisplayState> value)
    {
        // Assignment replaces any earlier handler rather than adding to it; setting DisplayState
        // never raises it here.
        _onMediaDisplayStateChanged = value;
    }

    public Uri? MediaUri
    {
        get { return _mediaUri; }
    }

    public void UpdateStreamMedia(string url)
    {
        // A null or malformed url makes the Uri constructor throw, which leaves the previous
        // MediaUri in place.
        _mediaUri = new Uri(url);
    }
}
