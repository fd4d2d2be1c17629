/*
 * Reads and changes the user's credit balance, credit history and watermark setting on the cloud
 * platform. Each call first resolves the default server node and returns null or false when there
 * is none, then sends its request through CloudPlatformClient for that node. Only GetBalanceAsync
 * starts a token refresh and maps some failures to a balance of 0. A 401 from the balance or
 * detail request logs the user out.
 */
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Utils.Helper;
using Config;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Request;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Brireria.Base.Utils.Helper.DateTimeHelper;

namespace Brireria.BLL.Cloud.Login.Services;

/// <summary>
/// 积分服务实现，调用 PCC 积分余额接口。
/// </summary>
public class PointsService : AbsCloudService, IPointsService
{
    private const string BalanceEndpoint = "v1/web-backend-service/aigc/credit/balance";
    private const string DetailEndpoint = "v1/web-backend-service/aigc/credit/detail";

    public async Task<int?> GetBalanceAsync(string? timezone = null)
    {
        // 先更新token，避免token失效
        var serverNode = await GetCurrentServerNodeAsync();
        if (serverNode == null)
        {
            return null;
        }

        // The refresh is started but not awaited, so the balance request may go out before it
        // ends; the refresh's own checks decide whether it happens at all.
        TryRefreshToken(serverNode);

        // Without a given timezone, the local IANA zone id from DateTimeHelper is sent.
        if (timezone == null)
        {
            timezone = Base.Utils.Helper.DateTimeHelper.GetCurrentIanaTimeZoneId();
        }

        var query = new Dictionary<string, object> { ["timezone"] = timezone };

        var result = await CloudPlatformClient.ForNode(serverNode)
            .GetAsync<CreditBalanceResponse>(BalanceEndpoint, query: query);

        if (result.IsSuccess && result.Data != null)
        {
            return result.Data.Balance;
        }

        // A 406 with CloudErrorCode "1001005" removes the "aigc_generateImage" feature from the
        // cached user and reports a balance of 0.
        if (result.Code == 406)
        {
            if (result.Data?.CloudErrorCode == "1001005")
            {
                AbsCloudService.RemoveCloudUserAuth("aigc_generateImage");
                return 0;
            }
        }
        // A 401 starts a logout without waiting and also reports 0; other failures give null,
        // which callers can tell apart from a real 0.
        if (result.Code == 401)
        {
            LogoutAsync();
            return 0;
        }

        return null;
    }

    private static void TryRefreshToken(ServerNode serverNode)
    {
        // 需要更新 则直接触发，内部 有频控次数限制
        var cloudLoginService = new CloudLoginService();
        cloudLoginService.UpdateSelectServerNode(serverNode);
        cloudLoginService.RefreshTokenIfNeededAsync();
    }

    public async Task<(int Total, List<CreditDetailItem> Items)?> GetDetailAsync(int top = 20, int skip = 0)
    {
        var serverNode = await GetCurrentServerNodeAsync();
        if (serverNode == null)
        {
            return null;
        }

        // top and skip go out unchanged as query values; the defaults ask for 20 entries from
        // offset 0.
        var query = new Dictionary<string, object>
        {
            ["top"] = top,
            ["skip"] = skip
        };

        var result = await CloudPlatformClient.ForNode(serverNode)
            .GetAsync<CreditDetailResponse>(DetailEndpoint, query: query);

        if (result.IsSuccess && result.Data != null)
        {
            // Null Items falls back to an empty list.
            return (result.Data.Total, result.Data.Items ?? new List<CreditDetailItem>());
        }
        if (result.Code == 401)
        {
            await LogoutAsync();
        }

        return null;
    }

    /// <summary>
    /// 获取CIS打组图水印开关状态。
    /// </summary>
    public async Task<WatermarkResponse?> GetWatermarkEnabledAsync()
    {
        var serverNode = await GetCurrentServerNodeAsync();
        if (serverNode == null)
        {
            return null;
        }

        var result = await CloudPlatformClient.ForNode(serverNode)
            .GetAsync<WatermarkResponse>("v1/web-backend-service/aigc/watermark");

        return result.IsSuccess && result.Data != null ? result.Data : null;
    }

    /// <summary>
    /// 设置CIS打组图水印开关。
    /// </summary>
    public async Task<bool> SetWatermarkEnabledAsync(bool enable, int watermarkPosition)
    {
        // Positions 0 to 3 are accepted; for example 4 or -1 returns false before any request is
        // sent.
        if (watermarkPosition is < 0 or > 3)
        {
            return false;
        }
        
        var serverNode = await GetCurrentServerNodeAsync();
        if (serverNode == null)
        {
            return false;
        }
        
        // The property names are lower camel case so they match the field names the response model
        // reads.
        var body = new
        {
            enable = enable,
            watermarkPosition = watermarkPosition
        };

        var result = await CloudPlatformClient.ForNode(serverNode)
            .PutAsync<object>("v1/web-backend-service/aigc/watermark", data: body);

        return result.IsSuccess;
    }
    /// <summary>
    /// On Windows the local id is looked up in the primary Windows-to-IANA mapping of NodaTime's
    /// TZDB source; other platforms return it unchanged.
    /// </summary>
    private string GetCurrentIanaTimeZoneId()
    {
        var windowsTimeZoneId = TimeZoneInfo.Local.Id;

        // 非 Windows 平台：本身就是 IANA
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return windowsTimeZoneId;

        if (NodaTime.TimeZones.TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping.TryGetValue(
                windowsTimeZoneId,
                out var ianaId))
        {
            return ianaId;
        }

        return "Etc/UTC"; // 兜底
    }
}
