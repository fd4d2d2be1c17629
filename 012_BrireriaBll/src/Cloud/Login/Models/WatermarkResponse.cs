/*
 * Models the watermark switch response: whether the switch is on and the position number, with
 * IsWatermarkEnabled mirroring Enable.
 */
using Newtonsoft.Json;

namespace Brireria.BLL.Cloud.Login.Models;

/// <summary>
/// CIS打组图水印开关响应
/// </summary>
public class WatermarkResponse : ErrorResponse
{
    [JsonProperty("enable")]
    public bool Enable { get; set; }
    
    [JsonProperty("watermarkPosition")]
    public int WatermarkPosition { get; set; }

    /// <summary>
    /// 是否启用水印
    /// </summary>
    public bool IsWatermarkEnabled => Enable;
}
