/*
 * Asks the cloud platform whether a newer desktop build exists, sending the app version code and
 * the host OS type, version, region and language as GET parameters. The reply reaches the callback
 * as an error or a success result. The return value tells the caller how many minutes to wait
 * before the next check.
 */
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.CloudPlatform;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.CheckUpdate;
using Brireria.Bll.Software.Upgrade;
using Config;
using Config.Upgrade;

namespace Brireria.Bll.Software.CheckUpdate;

/// <summary>
/// 上位机自升级检查：按当前版本与宿主环境向云平台探测新版本，结果映射成 CheckUpdateResult 回调给界面。
/// 返回下一次检查的间隔（分钟），0 表示不再提示。
/// </summary>
public class CheckUpdateService : NormalSingleton<CheckUpdateService>
{
    private const string CheckEndpoint = "v1/web-backend-service/desktop/check";

    /// <summary>
    /// 没有新版本（或检查失败）时，下一次检查的间隔（分钟）
    /// </summary>
    private const int NextCheckMinutes = 24 * 60;

    /// <summary>
    /// One request client is created per service instance and reused for every check.
    /// </summary>
    private readonly ICloudApisRequest _request = CloudApisRequest.CreateDefault();

    private CheckUpdateService()
    {
    }

    public async Task<int> CheckUpdate(Action<ResultData<CheckUpdateResult>> callback)
    {
        var host = DesktopHostEnvironmentCache.Instance;
        var parameters = new Dictionary<string, object>
        {
            ["versionCode"] = CommonAppConfig.VersionCode,
            ["osType"] = host.OsType,
            ["osVersionCode"] = host.OsVersionCode,
            ["regionCode"] = host.OsRegionCode,
            ["language"] = host.OsLanguage,
        };

        var response = await _request.GetAsync<CloudDesktopCheckResponse>(CheckEndpoint, parameters: parameters);
        // A failed call or an empty payload is passed to the callback with the response code and
        // message, and the normal retry interval is still returned.
        if (!response.IsSuccess || response.Data == null)
        {
            NLogHelper.LogWarn(LogModuleType.Software, $"上位机升级检查失败 code={response.Code} message={response.Message}");
            callback?.Invoke(ResultData<CheckUpdateResult>.Error(response.Code, response.Message?.ToString()));
            return NextCheckMinutes;
        }

        // 没有新版本（回复不带下载地址）时交出一个没有新版本的结果，界面据此显示“已是最新版本”
        var result = CheckUpdateResponseAdapter.ToCheckUpdateResult(response.Data) ?? new CheckUpdateResult();
        callback?.Invoke(ResultData<CheckUpdateResult>.Success(result));
        // 检查到新版本后本次运行不再定时提示
        return result?.HasNewVersion(CommonAppConfig.VersionCode) == true ? 0 : NextCheckMinutes;
    }
}
