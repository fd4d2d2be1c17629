namespace Brireria.UI.Cloud.SliderVerification.Views;

/// <summary>
/// 滑块验证完成后的回调委托
/// </summary>
/// <param name="param">滑块验证返回的完整二次验证票据</param>
/// <returns>true: 成功；false: 提交大模型生成失败</returns>
public delegate Task<bool> VerificationCompletedCallback(CaptchaVerifyParams param);
