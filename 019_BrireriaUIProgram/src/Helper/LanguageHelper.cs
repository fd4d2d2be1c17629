namespace Brireria.UI.Program.Helper;

/// <summary>
/// 节目界面的语言辅助：云端语言标签取自 Base 层的 LanguageHelper。
/// </summary>
public static class LanguageHelper
{
    /// <summary>当前界面语言对应的云端语言标签（如 zh-cn、en-us）。</summary>
    public static string GetCurrentCloudLanguageTag() =>
        Brireria.Base.Utils.Helper.LanguageHelper.GetCurrentCloudLanguageTag();
}
