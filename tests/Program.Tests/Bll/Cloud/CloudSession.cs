using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using CloudPlatform.Standin;
using Config;
using Config.Models;

namespace Program.Tests.Bll.Cloud
{
    /// <summary>
    /// A cloud stand-in with a test account, the node-list setting and the object store address
    /// (as the start's node answer sets it) pointed at it, no cached node list and nobody signed in.
    /// Dispose puts both back.
    /// </summary>
    internal sealed class CloudSession : IDisposable
    {
        public const string User = "tester";
        public const string Password = "s3cret";

        public CloudPlatformStandin Cloud { get; } = new()
        {
            Account = new CloudAccount { Username = User, Password = Password, UserId = "77", Name = "Tester", AuthList = new[] { "aigc_generateImage" } },
        };

        public CloudSession()
        {
            CommonRequestUrl.ServerNodesUrlSetting = Cloud.NodesUrl;
            CommonUrl.OssUrl = Cloud.BaseUrl + "oss";
            CommonAppConfig.SetIsShowTestNode(false);
            File.Delete(CommonFolderHelper.GetConfigPath("CloudServerNode.cfg"));
            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
        }

        /// <summary>Signs in as the program does: password login, then the Key+Token login with the token it gave.</summary>
        public async Task<CloudLoginService> SignInAsync()
        {
            var service = new CloudLoginService();
            var node = (await service.GetServerAddress()).CalranoConfig.ZhAddress[0];
            service.UpdateSelectServerNode(node);
            var login = await service.LoginAsync(new LoginRequest { Username = User, Password = Password });
            if (!login.IsSuccess || !await service.LoginByKeyAndTokenAsync(node.Key, login.UserInfo.Token.AccessToken))
            {
                throw new InvalidOperationException("sign-in against the stand-in failed: " + login.ErrorMessage);
            }

            return service;
        }

        public void Dispose()
        {
            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
            CommonRequestUrl.ServerNodesUrlSetting = null;
            CommonUrl.OssUrl = null;
            Cloud.Dispose();
        }
    }
}
