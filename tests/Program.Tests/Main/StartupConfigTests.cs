using Brireria.Base.DB;
using Brireria.Base.DB.DAL.Upgrade;
using Brireria.Base.Utils.Helper;
using CloudPlatform.Standin;
using Config;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.Main
{
    /// <summary>
    /// App.ReadConfigInfo's steps that have no WPF type on their path, run as App runs them on the
    /// Config files the build puts beside the program.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class StartupConfigTests
    {
        [Fact]
        public void ShippedConfig_PointsTheNodeListAtTheCloudStandin_AndUpgradesTheDatabaseTo11()
        {
            using var appData = new TempAppData();
            try
            {
                var serverNodesUrl = FileManager.StringFromFile(CommonFolderHelper.GetStartupPath("ServerNodesUrl.json", "Config")).Trim();
                CommonRequestUrl.ServerNodesUrlSetting = serverNodesUrl.Length > 0 ? serverNodesUrl : null;
                Assert.Equal($"http://127.0.0.1:{CloudPlatformStandin.DefaultPort}/{CloudPlatformStandin.NodesPath}", CommonRequestUrl.ServerNodesUrl);

                var softVersion = FileManager.ObjectFromFile<SoftVersion>(CommonFolderHelper.GetStartupPath("AboutConfig.ini", "Config"));
                Assert.NotNull(softVersion);
                CommonAppConfig.UpdateVersion(softVersion.VersionName, softVersion.VersionCodeInt, softVersion.CTMCodeInt);
                Assert.True(((DbUpgradeHelper)NvDbManager.Instance).Upgrade());
                Assert.True(DbClientVersionTrace.UpdateOnLaunch(CommonAppConfig.VersionCode, null).Success);

                Assert.Equal(11, NvDbManager.Instance.GetLastVersion());
            }
            finally
            {
                CommonRequestUrl.ServerNodesUrlSetting = null;
            }
        }
    }
}
