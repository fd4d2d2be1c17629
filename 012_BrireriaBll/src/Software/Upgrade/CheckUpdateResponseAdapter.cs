/*
 * Turns a cloud response for the desktop self-update check into a CheckUpdateResult, or into null
 * when no download URL is given. The package name fills both product type and product model. The
 * version name and version code are copied into the annexes description.
 */
using Config.Upgrade;
using Brireria.Base.Log;
using Brireria.Bll.Model.CheckUpdate;

namespace Brireria.Bll.Software.Upgrade;

public static class CheckUpdateResponseAdapter
{
    public static CheckUpdateResult? ToCheckUpdateResult(CloudDesktopCheckResponse? cloud)
    { 
        // A missing response or a blank Url means no update; in the log, a null cloud prints as
        // empty text.
        if (cloud == null || string.IsNullOrWhiteSpace(cloud.Url))
        {
            LogModuleType module = LogModuleType.Software;
            NLogHelper.LogInfo(module, $"上位机自升级 cloud:{cloud} url:{cloud?.Url}");
            return null;
        }

        var desc = UGDescription.FromVersionDesc(cloud.VersionDesc);
        var annexes = new AnnexesDescription
        {
            VersionName = cloud.Version,
            VersionCode = cloud.VersionCode,
        };

        NLogHelper.LogInfo(LogModuleType.Software, $"AC2 响应映射成功 版本={cloud.Version} versionCode={cloud.VersionCode}");

        return new CheckUpdateResult
        {
            ProductType = cloud.PackageName,
            ProductModel = cloud.PackageName,
            ProductVersion = cloud.Version,
            DownloadAddress = cloud.Url,
            Md5 = cloud.Md5,
            Size = cloud.Size,
            UpgradeDescription = desc,
            AnnexesDescription = annexes,
        };
    }
}
