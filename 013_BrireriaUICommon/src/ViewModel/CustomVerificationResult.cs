/*
 * The result of a custom input check: a pass flag and the message shown when the check fails.
 */
namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 输入提示框自定义校验的结果；未通过时显示 ReminderInformation
/// </summary>
public class CustomVerificationResult
{
    public bool IsVerificationPassed { get; set; }

    public string ReminderInformation { get; set; }
}
