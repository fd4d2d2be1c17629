namespace Brireria.UI.Common.Enum;

/// <summary>
/// 确认弹窗（DialogWindow）的类型，决定标题和右侧按钮的默认文字
/// </summary>
public enum DialogType
{
    /// <summary>
    /// 普通弹窗，无标题
    /// </summary>
    Default = 0,

    /// <summary>
    /// 确认
    /// </summary>
    Confirm,

    /// <summary>
    /// 警告
    /// </summary>
    Warning,

    /// <summary>
    /// 删除确认
    /// </summary>
    Delete,

    /// <summary>
    /// 保存/取消操作确认
    /// </summary>
    SaveDialog,

    /// <summary>
    /// 提示
    /// </summary>
    Tips,

    // 各模块沿用的同义名称
    General = Default,
    Standard = Default,
    NormalStyleDialog = Default,
    WithTitle = Default,
    Select = Default,
    Confirmation = Confirm,
    ConfirmationNotice = Confirm,
    ConfirmAndDecline = Confirm,
    OKCancel = Confirm,
    OKCancle = Confirm,
    OkCancel = Confirm,
    OkCancelType = Confirm,
    OkNo = Confirm,
    YesNo = Confirm,
    YesNoType = Confirm,
    TwoButton = Confirm,
    two = Confirm,
    decide = Confirm,
    WarningPrompt = Warning,
    DeleteDialog = Delete,
    Tip = Tips,
    Prompt = Tips,
    Info = Tips,
    InfoDialog = Tips,
}
