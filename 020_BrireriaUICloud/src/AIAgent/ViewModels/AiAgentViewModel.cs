/*
 * View model for the AI agent page. On load it fetches and shows the user's points balance, and it
 * can look up the current server node. It also opens the watermark settings dialog, forwards web
 * event reports to tracking, and shows an upgrade tip. Service and parsing failures are logged and
 * swallowed, so callers see an unchanged balance, a null node or a dropped report instead of an
 * exception.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Cloud.AIAgent.ViewModels;

/// <summary>
/// ai智能体 viewModel 类
/// </summary>
public class AiAgentViewModel : LifecycleViewModelBase
{
    private string _aiAgentBalance = string.Empty;

    private readonly IPointsService _pointsService = new PointsService();

    private bool _canBack;

    private ICommand? _aiSettingCommand;

    public string AiAgentBalance
    {
        get => _aiAgentBalance;
        set => SetProperty(ref _aiAgentBalance, value);
    }

    /// <summary>
    /// ai智能体导航窗口
    /// </summary>
    public Window? WindowOwner { get; set; }

    public bool CanBack
    {
        get => _canBack;
        set => SetProperty(ref _canBack, value);
    }

    /// <summary>
    /// AI 水印设置窗口启动命令名称
    /// </summary>
    public ICommand AiSettingCommand => _aiSettingCommand ??= new DelegateCommand<object?>(OnAiSettingCommandAction, _ => true);

    /// <summary>
    /// AI 水印设置窗口启动命令触发方法
    /// </summary>
    private void OnAiSettingCommandAction(object? obj)
    {
        // The dialog is always owned by the main window, not WindowOwner, and this call blocks
        // until the dialog closes.
        AiWatermarkSettingsWindow.ShowDialog(Application.Current.MainWindow);
    }

    /// <summary>
    /// AI 智能体 viewmodel OnLoaded
    /// </summary>
    public override void OnLoaded()
    {
        base.OnLoaded();

        // Not awaited, so the balance appears when the request finishes. Errors are logged inside
        // UpdateUserBalance.
        UpdateUserBalance();
    }

    /// <summary>
    /// 更新用户余额
    /// </summary>
    public async Task UpdateUserBalance()
    {
        try
        {
            var balance = await _pointsService.GetBalanceAsync();
            // A null balance shows as "0", while for example 125 shows as "125". On an exception
            // the previous text stays.
            AiAgentBalance = $"{balance ?? 0}";
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AiAgent, "Get User Balance error ", ex);
        }
    }

    /// <summary>
    /// Returns null after logging when the service throws.
    /// </summary>
    public async Task<ServerNode?> GetCurrentNode()
    {
        try
        {
            return await _pointsService.GetCurrentServerNodeAsync();
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AiAgent, "Get User Balance error ", ex);
        }

        return null;
    }

    /// <summary>
    /// Parses a report such as {"operation_type_var":"x","value":"y"} and forwards it to tracking.
    /// Blank input, a null body or a blank operation type is logged as a warning and dropped.
    /// </summary>
    public void OnReportEvent(string webMessageData, string? programName = null)
    {
        if (string.IsNullOrWhiteSpace(webMessageData))
        {
            NLogHelper.LogWarn(LogModuleType.AiAgent, "Report event fail, json is null");
            return;
        }

        try
        {
            var body = iJsonConvert.DeserializeObject<ReportEventBody>(webMessageData);
            if (body == null)
            {
                NLogHelper.LogWarn(LogModuleType.AiAgent, "Report event fail, body is null");
                return;
            }

            if (string.IsNullOrWhiteSpace(body.OperationTypeVar))
            {
                NLogHelper.LogWarn(LogModuleType.AiAgent, "Report event fail, operation_type_var is empty");
                return;
            }

            // Tracking properties come from a factory built from programName and the report's
            // value. The tracking call is not awaited here.
            TrackingPointManager.Instance.TrackAiCreationAsync(body.OperationTypeVar, () =>
                AiCreationTrackingHelper.TryCreateProperties(programName, body.Value, true));
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.AiAgent, "Report event deserialize error", ex);
        }
    }

    public void OnNeedUpgradeVersion(Window windowOwner)
    {
        AiAgentUpgradeTipsWindow.ShowTips(windowOwner);
    }
}
