using Brireria.Bll.EvaluationFeedback;
using Brireria.Bll.Software.Upgrade;
using Brireria.BLL.Cloud.Login.Services;
using Brireria.BLL.Cloud.Template;
using Brireria.Core.EvaluationFeedback;
using Config;
using Config.Models;
using Config.Upgrade;
using Xunit;

namespace Program.Tests.Bll.Cloud
{
    [Collection("CommonAppConfig")]
    public class CloudRuleTests
    {
        [Fact]
        public void TemplateOrientation_PicksTheNearestStandardRatio()
        {
            Assert.Equal(TemplateOrientationResolver.Landscape, TemplateOrientationResolver.Resolve(1920, 1080));
            Assert.Equal(TemplateOrientationResolver.Portrait, TemplateOrientationResolver.Resolve(1080, 1920));
            // 1024/768 ≈ 1.33 is closer to 1 (a gap of 0.33) than to 16/9 ≈ 1.78 (a gap of 0.44),
            // so it resolves to Square.
            Assert.Equal(TemplateOrientationResolver.Square, TemplateOrientationResolver.Resolve(1024, 768));
            Assert.Equal(TemplateOrientationResolver.Square, TemplateOrientationResolver.Resolve(500, 500));
            // A zero width falls back to Landscape, not to the ratio nearest 0.
            Assert.Equal(TemplateOrientationResolver.Landscape, TemplateOrientationResolver.Resolve(0, 1080));
        }

        [Fact]
        public void TemplatePagination_FetchesMoreOnlyWhileTheLastRowIsPartial()
        {
            // 23 items in 5 columns leave a last row of 3, so another page is fetched. 25 items
            // fill exactly 5 rows, so none is.
            Assert.True(TemplateListPaginationAligner.NeedsAnotherPage(23, 5, serverHasMore: true));
            Assert.False(TemplateListPaginationAligner.NeedsAnotherPage(25, 5, serverHasMore: true));
            Assert.False(TemplateListPaginationAligner.NeedsAnotherPage(23, 5, serverHasMore: false));
            // Fetching also stops when the server has no more items or there are zero columns.
            Assert.False(TemplateListPaginationAligner.NeedsAnotherPage(23, 0, serverHasMore: true));

            // 1000 / 230 ≈ 4.35, rounded down to 4 columns.
            Assert.Equal(4, TemplateListPaginationAligner.EstimateColumnsPerRow(1000, 230));
            Assert.Equal(1, TemplateListPaginationAligner.EstimateColumnsPerRow(100, 230));
            // A width narrower than one item, or a width of zero, still gives at least 1 column.
            Assert.Equal(1, TemplateListPaginationAligner.EstimateColumnsPerRow(0, 230));
        }

        [Fact]
        public void CheckUpdateAdapter_MapsAReleaseAndDropsAReplyWithoutUrl()
        {
            Assert.Null(CheckUpdateResponseAdapter.ToCheckUpdateResult(null));
            // A reply without a Url maps to null, even though it has a version.
            Assert.Null(CheckUpdateResponseAdapter.ToCheckUpdateResult(new CloudDesktopCheckResponse { Version = "V4.0.0", VersionCode = "4000000101" }));

            var result = CheckUpdateResponseAdapter.ToCheckUpdateResult(new CloudDesktopCheckResponse
            {
                Version = "V4.1.0", VersionCode = "4100000101", Url = "http://127.0.0.1/p.exe", Md5 = "m", Size = "9", VersionDesc = "d", PackageName = "p.exe",
            });
            // Each reply field lands in its own result field, and the description survives as a
            // plain string.
            Assert.Equal(("p.exe", "V4.1.0", "http://127.0.0.1/p.exe", "m", "9", "d"),
                (result.ProductType, result.ProductVersion, result.DownloadAddress, result.Md5, result.Size, result.UpgradeDescription.GetDescriptionString()));
            Assert.Equal(("V4.1.0", "4100000101"), (result.AnnexesDescription.VersionName, result.AnnexesDescription.VersionCode));
            // HasNewVersion compares the given code with the reply's VersionCode: an older code
            // means an update exists, an equal code means none.
            Assert.True(result.HasNewVersion(4000000101));
            Assert.False(result.HasNewVersion(4100000101));

            result.AnnexesDescription.VersionCode = "4.1.0";
            // A VersionCode that is not numeric reports no update, even against 0.
            Assert.False(result.HasNewVersion(0));
        }

        [Fact]
        public async Task ServerNode_ResolvesFromTheListOrTheSavedUser_AndAFailedFetchGivesAnEmptyList()
        {
            using var session = new CloudSession();
            var service = new PointsService();

            // With no saved node name, there is no current node.
            Assert.Null(await service.GetCurrentServerNodeAsync());

            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo { NodeName = session.Cloud.NodeKey }, false);
            Assert.Equal(session.Cloud.BaseUrl, (await service.GetCurrentServerNodeAsync()).PlatformHost);

            CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo { NodeName = "eu", NodeHost = "eu.node", NodePlatformUrl = "http://127.0.0.1:1" }, false);
            // A name not in the fetched list is rebuilt from the saved user's node fields.
            var rebuilt = await service.GetCurrentServerNodeAsync();
            Assert.Equal(("eu", "eu.node", "http://127.0.0.1:1"), (rebuilt.Key, rebuilt.Node, rebuilt.PlatformHost));

            // The test-node list has its own cache file, which no refresh above writes.
            CommonAppConfig.SetIsShowTestNode(true);
            try
            {
                // Deleting the cache file and pointing the URL at a missing file makes the fetch
                // fail. The result must then be empty lists, not null.
                File.Delete(CommonFolderHelper.GetConfigPath("CloudServerNodeTest.cfg"));
                CommonRequestUrl.ServerNodesUrlSetting = session.Cloud.BaseUrl + "api_host/missing.json";
                var empty = await service.GetServerAddress();
                Assert.Empty(empty.CalranoConfig.EnAddress);
                Assert.Empty(empty.CalranoConfig.ZhAddress);
            }
            finally
            {
                CommonAppConfig.SetIsShowTestNode(false);
            }
        }

        [Fact]
        public void ServerNode_EnglishAndVietnameseLookInTheOverseasListFirst()
        {
            var nodes = new Brireria.BLL.Cloud.Login.Models.ServerNodeCollection();
            nodes.CalranoConfig.ZhAddress.Add(new Brireria.BLL.Cloud.Login.Models.ServerNode { Key = "k", Node = "zh" });
            nodes.CalranoConfig.EnAddress.Add(new Brireria.BLL.Cloud.Login.Models.ServerNode { Key = "k", Node = "en" });

            // English and Vietnamese resolve to the En entry under the same key, while zh_cn takes
            // the Zh entry.
            Assert.Equal("en", AbsCloudService.ResolveCurrentServerNode(nodes, "k", LanguageType.ENGLISH).Node);
            Assert.Equal("en", AbsCloudService.ResolveCurrentServerNode(nodes, "k", LanguageType.VIETNAMESE).Node);
            Assert.Equal("zh", AbsCloudService.ResolveCurrentServerNode(nodes, "k", LanguageType.zh_cn).Node);
        }

        [Fact]
        public async Task Watermark_PositionOutOfRangeIsRefusedWithoutARequest()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            // The request count after signing in is the baseline for checking that nothing else is
            // sent.
            var before = session.Cloud.Requests.Count;

            Assert.False(await new PointsService().SetWatermarkEnabledAsync(true, 4));
            Assert.False(await new PointsService().SetWatermarkEnabledAsync(true, -1));
            Assert.Equal(before, session.Cloud.Requests.Count);
        }

        /// <summary>
        /// Its submit throws OperationCanceledException, the way a cancelled call would.
        /// </summary>
        private sealed class ThrowingCore : IEvaluationFeedbackCore
        {
            public Task<EvaluationFeedbackResult> SubmitAsync(EvaluationFeedbackModel model, CancellationToken cancellationToken)
                => throw new OperationCanceledException();
        }

        /// <summary>
        /// Answers every submission with the one result given to the constructor.
        /// </summary>
        private sealed class AnsweringCore(EvaluationFeedbackResult result) : IEvaluationFeedbackCore
        {
            public Task<EvaluationFeedbackResult> SubmitAsync(EvaluationFeedbackModel model, CancellationToken cancellationToken)
                => Task.FromResult(result);
        }

        [Fact]
        public async Task Feedback_RejectedOrThrowingSubmitsReportFailed()
        {
            var model = new EvaluationFeedbackModel(1, 1, 1, 1, 1, "x");

            // A cancellation thrown by the core is reported as Failed instead of being rethrown,
            // and a ValidationRejected answer maps to Failed as well.
            Assert.Equal(FeedbackSubmitStatus.Failed, await new EvaluationFeedbackService(new ThrowingCore()).SubmitAsync(model, CancellationToken.None));
            Assert.Equal(FeedbackSubmitStatus.Failed,
                await new EvaluationFeedbackService(new AnsweringCore(EvaluationFeedbackResult.ValidationRejected)).SubmitAsync(model, CancellationToken.None));
        }
    }
}
