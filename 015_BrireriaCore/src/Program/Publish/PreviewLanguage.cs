/*
 * Holds the localized button and key labels passed to the preview player; the JsonProperty
 * attributes fix the camelCase keys used when StartPreview serializes this object into the
 * -programBarInfo argument.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Publish;

public class PreviewLanguage
{
    [JsonProperty("previousBtn")]
    public string? PreviousBtn { get; set; }
    [JsonProperty("previousKeyBtn")]
    public string? PreviousKeyBtn { get; set; }
    [JsonProperty("nextBtn")]
    public string? NextBtn { get; set; }
    [JsonProperty("nextKeyBtn")]
    public string? NextKeyBtn { get; set; }
    [JsonProperty("escBtn")]
    public string? EscBtn { get; set; }
    [JsonProperty("escKeyBtn")]
    public string? EscKeyBtn { get; set; }
    [JsonProperty("zoomInBtn")]
    public string? ZoomInBtn { get; set; }
    [JsonProperty("zoomOutBtn")]
    public string? ZoomOutBtn { get; set; }
    [JsonProperty("oneToOneBtn")]
    public string? OneToOneBtn { get; set; }
    [JsonProperty("extendBtn")]
    public string? ExtendBtn { get; set; }
    /// <summary>
    /// StartPreview fills the pause and play labels from Control_ resource keys and the other
    /// labels from Preview_ keys.
    /// </summary>
    [JsonProperty("pauseBtn")]
    public string? PauseBtn { get; set; }
    [JsonProperty("playBtn")]
    public string? PlayBtn { get; set; }
    [JsonProperty("pauseKeyBtn")]
    public string? PauseKeyBtn { get; set; }
}
