namespace Brireria.Bll.Model.CheckUpdate;

/// <summary>
/// 上位机升级检查结果
/// </summary>
public class CheckUpdateResult
{
    public string ProductType { get; set; }

    public string ProductModel { get; set; }

    public string ProductVersion { get; set; }

    public string DownloadAddress { get; set; }

    public string Md5 { get; set; }

    /// <summary>
    /// 升级包大小（字节，字符串）
    /// </summary>
    public string Size { get; set; }

    public UGDescription UpgradeDescription { get; set; }

    public AnnexesDescription AnnexesDescription { get; set; }

    /// <summary>
    /// 升级包版本号大于当前版本号时为新版本；版本号无法解析时不算新版本
    /// </summary>
    public bool HasNewVersion(long currentVersionCode)
    {
        // A null AnnexesDescription or non-numeric VersionCode gives false, and an equal version
        // is not new. Example: "105" against 104 is true.
        return long.TryParse(AnnexesDescription?.VersionCode, out var versionCode) && versionCode > currentVersionCode;
    }
}
