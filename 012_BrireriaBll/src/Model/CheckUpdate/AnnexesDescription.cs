namespace Brireria.Bll.Model.CheckUpdate;

/// <summary>
/// 升级包附加信息（版本名与版本号）
/// </summary>
public class AnnexesDescription
{
    public string VersionName { get; set; } = string.Empty;

    /// <summary>
    /// 字符串形式的版本号，避免 long 精度丢失
    /// </summary>
    public string VersionCode { get; set; } = string.Empty;
}
