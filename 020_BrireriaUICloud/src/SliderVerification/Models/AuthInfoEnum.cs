namespace Brireria.UI.Cloud.SliderVerification.Models;

/// <summary>
/// 滑块验证的业务类型
/// </summary>
public enum AuthInfoEnum
{
    /// <summary>
    /// AI生图/编辑时的滑块验证
    /// </summary>
    AigcGenerateImage,
}
