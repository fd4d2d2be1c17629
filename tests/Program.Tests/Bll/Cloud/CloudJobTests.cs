using Brireria.Bll.EvaluationFeedback;
using Brireria.Bll.Software.CheckUpdate;
using Brireria.BLL.Cloud.Login.Models;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.Core.EvaluationFeedback;
using CloudPlatform.Standin;
using Config;
using Xunit;

namespace Program.Tests.Bll.Cloud
{
    [Collection("CommonAppConfig")]
    public class CloudJobTests
    {
        [Fact]
        public async Task Login_RefusesWrongPassword_ThenSignsIn_RefreshesUserAndToken()
        {
            using var session = new CloudSession();
            var cloud = session.Cloud;
            var service = new CloudLoginService();

            var node = (await service.GetServerAddress()).CalranoConfig.ZhAddress[0];
            Assert.Equal((cloud.NodeKey, cloud.BaseUrl), (node.Key, node.PlatformHost));
            service.UpdateSelectServerNode(node);

            var refused = await service.LoginAsync(new LoginRequest { Username = CloudSession.User, Password = "wrong" });
            Assert.False(refused.IsSuccess);
            // A wrong password is refused with error code 1001002.
            Assert.Equal("1001002", refused.ErrorCode);

            var login = await service.LoginAsync(new LoginRequest { Username = CloudSession.User, Password = CloudSession.Password });
            Assert.True(login.IsSuccess);
            Assert.True(await service.LoginByKeyAndTokenAsync(node.Key, login.UserInfo.Token.AccessToken));
            Assert.True(service.IsLoggedIn());
            var user = service.GetCurrentUser();
            Assert.Equal(("77", CloudSession.User, node.Key, cloud.AccessToken), (user.UserId, user.Username, user.NodeName, user.UserToken.AccessToken));
            Assert.NotEqual(login.UserInfo.Token.AccessToken, cloud.AccessToken);

            cloud.Account = new CloudAccount { Username = CloudSession.User, Password = CloudSession.Password, UserId = "77", Name = "Renamed" };
            Assert.True(await service.RefreshUserInfoAsync());
            Assert.Equal("Renamed", service.GetCurrentUser().Name);

            // Refreshed today already: only a forced refresh asks the cloud for a new token.
            Assert.False(await service.RefreshTokenIfNeededAsync());
            var before = cloud.AccessToken;
            Assert.True(await service.RefreshTokenIfNeededAsync(forceUpdate: true));
            Assert.NotEqual(before, cloud.AccessToken);
            Assert.Equal(cloud.AccessToken, service.GetCurrentUser().UserToken.AccessToken);
            Assert.Equal(DateTime.Today, service.GetCurrentUser().UserToken.LastRefreshDate);
        }

        [Fact]
        public async Task Points_ReadsBalanceAndDetail_SetsAndReadsWatermark()
        {
            using var session = new CloudSession();
            var cloud = session.Cloud;
            await session.SignInAsync();
            // 120 credits and four history entries; detail with top 2 and skip 1 must return the
            // second and third entries along with the full count of 4.
            cloud.Credits = 120;
            cloud.CreditHistory.AddRange(new[] { 5, -3, 10, 7 });
            var points = new PointsService();

            Assert.Equal(120, await points.GetBalanceAsync("Asia/Shanghai"));
            // The timezone is passed on as a query parameter.
            Assert.Contains(cloud.Requests, r => r.Path.EndsWith("credit/balance") && r.Query["timezone"] == "Asia/Shanghai");

            var detail = await points.GetDetailAsync(top: 2, skip: 1);
            Assert.Equal(4, detail.Value.Total);
            Assert.Equal(new[] { -3, 10 }, detail.Value.Items.Select(i => i.Amount));

            // Enables the watermark at position 2 and reads the setting back.
            Assert.True(await points.SetWatermarkEnabledAsync(true, 2));
            var watermark = await points.GetWatermarkEnabledAsync();
            Assert.Equal((true, 2), (watermark.IsWatermarkEnabled, watermark.WatermarkPosition));
        }

        [Fact]
        public async Task AiAgent_ReadsQueueAndCancelsTheWaitingTask()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            session.Cloud.HasQueuedTask = true;
            var agent = new CloudAiAgentService();

            Assert.True((await agent.QueryAigcWaitStatus()).HasQueuedTask);
            Assert.True(await agent.CancelWaitAgicTask());
            Assert.False((await agent.QueryAigcWaitStatus()).HasQueuedTask);
        }

        [Fact]
        public async Task CheckUpdate_OffersANewerRelease_ElseUpToDate()
        {
            using var session = new CloudSession();
            var before = CommonUrl.DomainUrl;
            try
            {
                CommonUrl.DomainUrl = session.Cloud.BaseUrl;
                // VersionCode one above the app's makes this release count as newer.
                session.Cloud.Release = new CloudRelease
                {
                    Version = "V9.0.0", VersionCode = (CommonAppConfig.VersionCode + 1).ToString(), Url = "http://127.0.0.1/pkg.exe",
                    Size = "1024", Md5 = "abc", VersionDesc = "fixes", PackageName = "pkg.exe",
                };

                var offered = await Check();
                // An offered update gives a next delay of 0; no update gives 24*60 = 1440.
                Assert.Equal(0, offered.NextMinutes);
                Assert.True(offered.Result.IsSuccess);
                var update = offered.Result.Data;
                Assert.True(update.HasNewVersion(CommonAppConfig.VersionCode));
                Assert.Equal(("http://127.0.0.1/pkg.exe", "1024", "V9.0.0", "fixes"),
                    (update.DownloadAddress, update.Size, update.ProductVersion, update.UpgradeDescription.GetDescriptionString()));

                // no newer release: a result without a new version, which the dialog shows as up to date
                session.Cloud.Release = null;
                var none = await Check();
                Assert.Equal(24 * 60, none.NextMinutes);
                Assert.True(none.Result.IsSuccess);
                Assert.False(none.Result.Data.HasNewVersion(CommonAppConfig.VersionCode));
            }
            finally
            {
                CommonUrl.DomainUrl = before;
            }
        }

        /// <summary>
        /// CheckUpdate reports its result through the callback and returns the next check delay;
        /// this helper returns both.
        /// </summary>
        private static async Task<(int NextMinutes, brireria.Core.Device.Model.Protocol.ResultData<Brireria.Bll.Model.CheckUpdate.CheckUpdateResult> Result)> Check()
        {
            brireria.Core.Device.Model.Protocol.ResultData<Brireria.Bll.Model.CheckUpdate.CheckUpdateResult> seen = null;
            var next = await CheckUpdateService.Instance.CheckUpdate(r => seen = r);
            return (next, seen);
        }

        [Fact]
        public async Task Feedback_SubmitsThroughTheBllAndMapsBusy()
        {
            using var session = new CloudSession();
            var before = CommonUrl.DomainUrl;
            try
            {
                CommonUrl.DomainUrl = session.Cloud.BaseUrl;
                var service = EvaluationFeedbackService.CreateDefault();
                var model = new EvaluationFeedbackModel(5, 4, 3, 2, 1, "works");

                Assert.Equal(FeedbackSubmitStatus.Success, await service.SubmitAsync(model, CancellationToken.None));
                session.Cloud.FeedbackBusy = true;
                // With FeedbackBusy set, the same submit maps to Busy.
                Assert.Equal(FeedbackSubmitStatus.Busy, await service.SubmitAsync(model, CancellationToken.None));
            }
            finally
            {
                CommonUrl.DomainUrl = before;
            }
        }
    }
}
