namespace Brireria.UI.Common.ViewModel;

/// <summary>
/// 输入提示框的结果
/// </summary>
public enum GeneralPromptBoxResultType
{
    /// <summary>
    /// 确认（输入已通过校验）
    /// </summary>
    Positive = 0,

    /// <summary>
    /// 否定
    /// </summary>
    Negative,

    /// <summary>
    /// 取消
    /// </summary>
    Cancel,

    /// <summary>
    /// 出错
    /// </summary>
    Error,

    // 各模块沿用的同义名称
    Confirm = Positive,
    Determine = Positive,
    OK = Positive,
}
