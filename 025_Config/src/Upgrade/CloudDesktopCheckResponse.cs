using Newtonsoft.Json;

namespace Config.Upgrade;

/// <summary>
/// 云桌面运行状态升级探测响应（不含状态码/消息，组件仅消费 data 体）。
/// </summary>
public class CloudDesktopCheckResponse
{
    /// <summary>
    /// 有可用升级时为新版本号（如 "4.1.00000101"）；无可用升级时为当前版本号。
    /// </summary>
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// 当 <see cref="Version"/> 为下一个可用升级版本时为下一个版本的 versionCode；
    /// 为当前版本时返回当前版本的 versionCode（String 类型，避免 long 精度丢失）。
    /// </summary>
    [JsonProperty("versionCode")]
    public string VersionCode { get; set; } = string.Empty;

    /// <summary>
    /// 当 <see cref="Version"/> 为下一个可用升级版本时返回该升级包的下载地址；
    /// <see cref="Version"/> 为当前版本时返回空字符串。
    /// </summary>
    [JsonProperty("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// 升级包 MD5（32 位小写 hex）。仅 <see cref="Version"/> 为下一个可用升级版本时有效。
    /// </summary>
    [JsonProperty("md5")]
    public string Md5 { get; set; } = string.Empty;

    /// <summary>
    /// 升级包大小（字节，String 类型）。仅 <see cref="Version"/> 为下一个可用升级版本时有效。
    /// </summary>
    [JsonProperty("size")]
    public string Size { get; set; } = string.Empty;

    /// <summary>
    /// 升级版本描述。仅 <see cref="Version"/> 为下一个可用升级版本时有效。
    /// </summary>
    [JsonProperty("versionDesc")]
    public string VersionDesc { get; set; } = string.Empty;

    /// <summary>
    /// 升级包文件名（已含扩展名）。仅 <see cref="Version"/> 为下一个可用升级版本时有效。
    /// </summary>
    [JsonProperty("packageName")]
    public string PackageName { get; set; } = string.Empty;
}
