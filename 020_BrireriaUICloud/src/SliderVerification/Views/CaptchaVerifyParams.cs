namespace Brireria.UI.Cloud.SliderVerification.Views;

/// <summary>
/// 滑块验证返回的完整二次验证票据（交给 VerificationCompletedCallback）
/// </summary>
public class CaptchaVerifyParams
{
}
