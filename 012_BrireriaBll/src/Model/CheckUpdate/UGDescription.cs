namespace Brireria.Bll.Model.CheckUpdate;

/// <summary>
/// 升级版本描述
/// </summary>
public class UGDescription
{
    public string VersionDesc { get; set; } = string.Empty;

    /// <summary>
    /// Null is stored as an empty string.
    /// </summary>
    public static UGDescription FromVersionDesc(string versionDesc) => new() { VersionDesc = versionDesc ?? string.Empty };

    /// <summary>
    /// 升级窗口展示的描述文字
    /// </summary>
    public string GetDescriptionString() => VersionDesc;
}
