/*
 * View model behind the watermark settings dialog. On load it refreshes the cloud watermark config
 * and maps it to a remove-watermark toggle, the inverse of the cloud's enabled flag, plus a
 * position. Without a cached config it falls back to the app-config position. Save sends the
 * inverted toggle and the position to the cloud. On success it refreshes the cache and closes the
 * dialog with a true result. On failure it shows a message and keeps the dialog open. Both
 * commands act only when passed the window itself.
 */
using Brireria.BLL.Cloud.Login.Models;
using Brireria.UI.Cloud.Login;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Config;
using System.Windows.Input;

namespace Brireria.UI.Cloud.AIAgent.ViewModels;

/// <summary>
/// AI水印设置页面的视图模型
/// </summary>
public class AiWatermarkSettingsViewModel : LifecycleViewModelBase
{
    /// <summary>
    /// True means the watermark is removed, and the cloud stores the opposite value.
    /// </summary>
    private bool _isRemoveWatermarkEnabled;

    private int _watermarkPosition;

    public bool IsRemoveWatermarkEnabled
    {
        get => _isRemoveWatermarkEnabled;
        set => SetProperty(ref _isRemoveWatermarkEnabled, value);
    }

    public int WatermarkPosition
    {
        get => _watermarkPosition;
        set => SetProperty(ref _watermarkPosition, value);
    }

    public ICommand CloseCommand { get; }

    public ICommand SaveCommand { get; }

    public AiWatermarkSettingsViewModel()
    {
        CloseCommand = new DelegateCommand<object?>(OnClose, _ => true);
        SaveCommand = new DelegateCommand<object?>(OnSave, _ => true);
    }

    public override async void OnLoaded()
    {
        base.OnLoaded();

        NLogHelper.LogDebug(LogModuleType.Hardware, "【AI水印】水印设置窗口加载，开始拉取云端配置");
        // 拉取云端水印配置
        await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
        // Read after the refresh, so it holds the latest server values. It can be null, for
        // example when the user is not logged in.
        var config = CloudLoginManager.Instance.CachedWatermarkConfig;

        if (config != null)
        {
            // 开关与云端相反：开关开 = 去除水印
            IsRemoveWatermarkEnabled = !config.IsWatermarkEnabled;
            WatermarkPosition = config.WatermarkPosition;
        }
        else
        {
            // 无法获取云端配置（未登录等），使用默认值
            IsRemoveWatermarkEnabled = false;
            WatermarkPosition = CommonAppConfig.AiWatermarkPosition;
        }

        NLogHelper.LogDebug(LogModuleType.Hardware,
            $"【AI水印】水印设置窗口已加载 removeEnabled={IsRemoveWatermarkEnabled} position={WatermarkPosition} notLoggedIn={config == null}");
    }

    private void OnClose(object? parameter)
    {
        // Any parameter other than the window is ignored.
        if (parameter is AiWatermarkSettingsWindow window)
        {
            // Setting DialogResult throws in WPF if the window was opened with Show rather than
            // ShowDialog.
            window.DialogResult = false;
            window.Close();
        }
    }

    private async void OnSave(object? parameter)
    {
        if (parameter is not AiWatermarkSettingsWindow window)
        {
            return;
        }

        NLogHelper.LogDebug(LogModuleType.Hardware,
            $"【AI水印】保存水印设置 enable={!IsRemoveWatermarkEnabled} position={WatermarkPosition}");

        // The tracked label follows the remove toggle, not the cloud's enabled flag.
        var watermarkToggleValue = IsRemoveWatermarkEnabled ? "开启" : "关闭";
        TrackingPointManager.Instance.TrackAiCreationAsync("水印设置", () =>
            AiCreationTrackingHelper.CreateProperties(null, watermarkToggleValue));

        // 开关与云端相反：开关开 = 去除水印
        var result = await CloudLoginManager.Instance.SetWatermarkEnabledAsync(
            !IsRemoveWatermarkEnabled, 
            WatermarkPosition);

        // On success the cache is refreshed before closing, so later reads of
        // CachedWatermarkConfig see the saved values.
        if (result)
        {
            NLogHelper.LogDebug(LogModuleType.Hardware, "【AI水印】水印设置保存成功，刷新全局配置");
            // 保存成功后刷新全局水印配置
            await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
            
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Common_SaveSuccess")!, 
                ResultType.Success, 
                3);
            // Skipped if the window unloaded while the save or refresh was being awaited.
            if (window.IsLoaded)
            {
                window.DialogResult = true;
                window.Close();
            }
        }
        else
        {
            NLogHelper.LogDebug(LogModuleType.Hardware, "【AI水印】水印设置保存失败");
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Common_SaveFailed")!, 
                ResultType.Failed, 
                3);
        }
    }
}
