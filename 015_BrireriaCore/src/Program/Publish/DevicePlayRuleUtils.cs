namespace Brireria.Core.Program.Publish;

/// <summary>
/// 发布时按设备能力处理页面播放规则（规则本身见 <see cref="Brireria.Core.Program.Utils"/>）
/// </summary>
public static class DevicePlayRuleUtils
{
    /// <summary>设备不支持按时长播放时把时长规则换成次数规则，反之亦然。</summary>
    public static string ConvertRuleForDevice(string currentRule, bool isSupportPageDuration) =>
        Utils.ConvertRuleForDevice(currentRule, isSupportPageDuration);

    /// <summary>是否按时长播放的规则。</summary>
    public static bool IsDurationRule(string rules) => Utils.IsDurationRule(rules);
}
