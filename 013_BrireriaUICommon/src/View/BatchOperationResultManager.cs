/*
 * A lazily created singleton that maps a batch OperationStatus to a ResultType and hands the
 * message to ResultBox.
 */
using Brireria.UI.Common.Enum;
using static Brireria.UI.Common.View.BatchOperationResultBox;

namespace Brireria.UI.Common.View;

/// <summary>
/// 显示批量操作结果浮窗：以结果提示条（ResultBox）显示，同一时间一条，到时自动关闭；可在任意线程调用。
/// </summary>
public sealed class BatchOperationResultManager
{
    private static readonly Lazy<BatchOperationResultManager> LazyInstance = new(() => new BatchOperationResultManager());

    private BatchOperationResultManager()
    {
    }

    public static BatchOperationResultManager Instance => LazyInstance.Value;

    /// <summary>
    /// onClickAction 不为空时点击浮窗执行它（如打开失败详情），浮窗随即关闭。
    /// </summary>
    public void ShowPopup(OperationStatus status, string message, Action onClickAction = null, int seconds = 3)
    {
        // Failed, Error and the Fail alias all show as Error; only Success and Warning keep their
        // own colour.
        var resultType = status switch
        {
            OperationStatus.Success => ResultType.Success,
            OperationStatus.Warning => ResultType.Warning,
            _ => ResultType.Error
        };
        // Here seconds defaults to 3, one more than ResultBox's own default of 2.
        ResultBox.Instance.ShowResult(message, resultType, seconds, onClickAction);
    }
}
