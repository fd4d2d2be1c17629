namespace Brireria.UI.Common.Enum;

/// <summary>
/// 结果提示（ResultBox）的类型，决定提示条的颜色
/// </summary>
public enum ResultType
{
    /// <summary>
    /// 成功
    /// </summary>
    Success = 0,

    /// <summary>
    /// 失败/错误
    /// </summary>
    Error,

    /// <summary>
    /// 警告
    /// </summary>
    Warning,

    /// <summary>
    /// 普通提示
    /// </summary>
    Tip,

    /// <summary>
    /// 等待/进行中
    /// </summary>
    Wait,

    /// <summary>
    /// 警告，提示条加宽到 500
    /// </summary>
    Width_500,

    // 各模块沿用的同义名称
    Succeed = Success,
    Sucess = Success,
    Correct = Success,
    Finish = Success,
    Fail = Error,
    Failed = Error,
    Failure = Error,
    Fialed = Error,
    Negative = Error,
    Warn = Warning,
    Alarm = Warning,
    Canceled = Tip,
    Interrupted = Tip,
    None = Tip,
    Progress = Wait,
}
