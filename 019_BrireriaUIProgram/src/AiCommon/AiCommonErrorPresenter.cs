using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.AiCommon.Error;
using Brireria.UI.Common.Component.Windows;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 任务统一错误提示与确认弹窗（美化 / 改尺寸共用）。</summary>
public sealed class AiCommonErrorPresenter
{
    /// <summary>
    /// Codes the gate knows (wait previous task, version too low, not logged in) get their own
    /// text; every other code is classified by <see cref="AiCommonErrorPolicy"/>.
    /// </summary>
    public void PresentBusinessCode(int code, string? detail = null)
    {
        NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiCommon】PresentBusinessCode code={code} detail={detail}");
        switch (code)
        {
            case AiCommonBusinessCodes.Business60012WaitPreviousTask:
                ShowTip("AiBeautify_WaitPreviousTask");
                return;
            case AiCommonBusinessCodes.Business60009LoginVerificationFailed:
                ShowTip("AiCommon_Error_VersionTooLow");
                return;
            case AiCommonBusinessCodes.Business60008NotLogin:
                Toast("Cloud_user_not_login", ResultType.Warning);
                return;
        }

        switch (AiCommonErrorPolicy.Map(code, detail).Kind)
        {
            case AiCommonErrorKind.Relogin:
                Toast("Cloud_user_not_login", ResultType.Warning);
                break;
            case AiCommonErrorKind.Busy:
                Toast("EvaluationFeedback_SystemBusy", ResultType.Warning);
                break;
            case AiCommonErrorKind.MutexDialog:
                ShowTip("AiBeautify_WaitPreviousTask");
                break;
            case AiCommonErrorKind.Upgrade:
            case AiCommonErrorKind.Credit:
                Toast("AiCommon_Error_NoQuota", ResultType.Warning);
                break;
            case AiCommonErrorKind.AuditToast:
                Toast("AiCommon_Error_Audit", ResultType.Error);
                break;
            default:
                Toast("AiCommon_Error_Failed", ResultType.Error);
                break;
        }
    }

    /// <summary>「撤回到原生成图」二次确认。</summary>
    public void ConfirmRevert(Action confirm, Action? cancel = null)
    {
        Confirm("AiBeautify_ConfirmRevert", confirm, cancel);
    }

    /// <summary>进入美化前删除不支持 / 超额媒体的确认。</summary>
    public void ConfirmDeleteUnsupported(Action confirm, Action cancel)
    {
        Confirm("AiBeautify_ConfirmDeleteUnsupported", confirm, cancel);
    }

    /// <summary>任务未完成时退出（取消任务）的确认；确认后等待 <paramref name="confirm"/> 完成。</summary>
    public async Task ConfirmExitUnfinishedAsync(Func<Task> confirm, Action? cancel)
    {
        var confirmed = false;
        Confirm("AiBeautify_ExitUnfinished", () => confirmed = true, null);
        if (confirmed)
        {
            await confirm().ConfigureAwait(true);
        }
        else
        {
            cancel?.Invoke();
        }
    }

    private static void Confirm(string contentKey, Action confirm, Action? cancel)
    {
        ArgumentNullException.ThrowIfNull(confirm);
        WindowManagement.ShowDialogWindow(
            DialogType.Confirm,
            Visibility.Visible,
            ResourceDictionaryManager.GetResource(contentKey),
            "",
            confirm,
            cancel);
    }

    private static void ShowTip(string contentKey)
    {
        WindowManagement.ShowDialogWindow(
            DialogType.Tips,
            Visibility.Visible,
            ResourceDictionaryManager.GetResource(contentKey),
            "");
    }

    private static void Toast(string key, ResultType type)
    {
        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(key), type);
    }
}
