/*
 * Checks that one CloudApisRequest from CreateDefault reads the login state from CommonAppConfig
 * at each call, not once when built. It posts with the token while a user is set and through the
 * anonymous gateway after the user is cleared. CommonUrl.DomainUrl and the node URL both point at
 * the local server, and finally restores the domain and clears the user even when an assertion
 * fails.
 */
using Brireria.Base.CloudPlatform;
using CloudPlatform.Standin;
using Config;
using Config.Models;
using Xunit;

namespace Program.Tests.CloudPlatform
{
    /// <summary>
    /// Shares a collection with the other tests that change CommonAppConfig, so xUnit does not run
    /// them in parallel.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class CloudRequestContextFactoryTests
    {
        [Fact]
        public async Task DefaultRequest_FollowsTheLoginStateInConfig()
        {
            using var cloud = new CloudPlatformStandin();
            var before = CommonUrl.DomainUrl;
            try
            {
                CommonUrl.DomainUrl = cloud.BaseUrl;
                var token = new UserTokenModel { AccessToken = cloud.AccessToken };
                token.UpdateExpiresDate(3600);
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo
                {
                    UserToken = token,
                    NodeHost = "node.example",
                    NodePlatformUrl = cloud.BaseUrl,
                }, false);

                // Built once while logged in and reused after logout below.
                var request = CloudApisRequest.CreateDefault();
                var loggedIn = await request.PostAsync<object>(CloudPlatformStandin.FeedbackPath);

                // After logout the same instance takes the anonymous gateway on its next call.
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
                var loggedOut = await request.PostAsync<object>(CloudPlatformStandin.FeedbackPath);

                Assert.Equal(200, loggedIn.Code);
                Assert.Equal(200, loggedOut.Code);
                Assert.Equal(new[] { true, false }, cloud.Requests.Select(r => r.IsAuthenticated));
                Assert.Equal(new[] { cloud.AccessToken, "" }, cloud.Requests.Select(r => r.Header("authorization")));
                // The XTags version comes from the running app's VersionName, not from a fixed
                // value.
                Assert.Contains($"\"version\":\"{CommonAppConfig.VersionName}\"", cloud.Requests.First().Header("XTags"));
            }
            finally
            {
                // Clears the user so later tests in the collection start logged out.
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);
                CommonUrl.DomainUrl = before;
            }
        }
    }
}
