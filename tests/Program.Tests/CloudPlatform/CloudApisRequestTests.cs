/*
 * Checks how CloudApisRequest routes calls to a local CloudPlatformStandin server, which records
 * each request's method, path, query, headers and whether it carried the access token. Requests
 * made with ForPlatformNode, or with a context whose login flag is true, reach the node with the
 * token and a Domain header. A context with the flag false goes to the anonymous domain without a
 * token. Other tests cover query escaping, header overrides, the 512 NodeUnavailable result and
 * cancellation.
 */
using Brireria.Base.CloudPlatform;
using CloudPlatform.Standin;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.CloudPlatform
{
    public class CloudApisRequestTests
    {
        public class Balance
        {
            [JsonProperty("balance")]
            public int Value { get; set; }
        }

        /// <summary>
        /// Builds a fixed context; the last two values reappear as version and versionCode in the
        /// XTags header checked below.
        /// </summary>
        private static CloudRequestContext Context(bool authenticated, string host, string token, string anonymousDomain)
            => new(authenticated, host, "node.example", token, anonymousDomain, "en-US", "1.2.3", 10203);

        [Fact]
        public async Task AuthenticatedRoute_EachVerbReachesTheLogicalPathWithToken()
        {
            using var cloud = new CloudPlatformStandin();
            // One route per verb on the same path, so each call below finds a mapping.
            foreach (var verb in new[] { "GET", "POST", "PUT", "DELETE" })
            {
                cloud.Map(verb, "v1/web-backend-service/credit/balance", _ => CloudResponse.Ok(new { balance = 7 }));
            }

            var request = CloudApisRequest.ForPlatformNode(cloud.BaseUrl, "node.example", cloud.AccessToken);
            // These parameters arrive in the query string for every verb, POST and PUT included,
            // as the size check shows.
            var parameters = new Dictionary<string, object> { ["page"] = 1, ["size"] = 20 };
            var results = new[]
            {
                await request.GetAsync<Balance>("v1/web-backend-service/credit/balance", parameters: parameters),
                await request.PostAsync<Balance>("v1/web-backend-service/credit/balance", parameters: parameters),
                await request.PutAsync<Balance>("v1/web-backend-service/credit/balance", parameters: parameters),
                await request.DeleteAsync<Balance>("v1/web-backend-service/credit/balance", parameters: parameters),
            };

            Assert.All(results, r => Assert.Equal(7, r.Data.Value));
            // The recorded requests follow the order of the awaits.
            Assert.Equal(new[] { "GET", "POST", "PUT", "DELETE" }, cloud.Requests.Select(r => r.Method));
            Assert.All(cloud.Requests, r =>
            {
                Assert.True(r.IsAuthenticated);
                Assert.Equal("v1/web-backend-service/credit/balance", r.Path);
                Assert.Equal("20", r.Query["size"]);
                Assert.Equal("node.example", r.Header("Domain"));
                Assert.Equal("brireria-pc", r.Header("Source"));
            });
        }

        [Fact]
        public async Task AnonymousRoute_GoesThroughTheGatewayWithoutToken()
        {
            using var cloud = new CloudPlatformStandin();
            cloud.Map("GET", "v1/web-backend-service/credit/balance", _ => CloudResponse.Ok(new { balance = 3 }));
            // Login flag false with an empty host: the call goes to the anonymous domain, here the
            // server's base URL, and the token is not sent.
            var request = new CloudApisRequest(HttpsProtocol.CreateDefault(),
                new FixedCloudRequestContextFactory(Context(false, "", "unused", cloud.BaseUrl)));

            var result = await request.GetAsync<Balance>("v1/web-backend-service/credit/balance",
                parameters: new Dictionary<string, object> { ["type"] = "all" });

            Assert.Equal(3, result.Data.Value);
            var seen = Assert.Single(cloud.Requests);
            Assert.False(seen.IsAuthenticated);
            Assert.Equal("all", seen.Query["type"]);
            // The authorization header reads as empty and no Domain header is present.
            Assert.Equal("", seen.Header("authorization"));
            Assert.False(seen.Headers.ContainsKey("Domain"));
            // XTags carries the version code as a string next to the version name.
            Assert.Equal("{\"versionCode\":\"10203\",\"version\":\"1.2.3\"}", seen.Header("XTags"));
        }

        [Fact]
        public async Task ParameterValues_WithAmpersandAndSpace_ArriveWhole()
        {
            using var cloud = new CloudPlatformStandin();
            cloud.Map("GET", "v1/web-backend-service/credit/balance", _ => CloudResponse.Ok(new { balance = 5 }));
            var request = CloudApisRequest.ForPlatformNode(cloud.BaseUrl, "node.example", cloud.AccessToken);

            // The ampersand and spaces must be escaped, or the query would split or change; the
            // server has to read the value back whole.
            var result = await request.GetAsync<Balance>("v1/web-backend-service/credit/balance",
                parameters: new Dictionary<string, object> { ["name"] = "Hall A & B", ["size"] = 20 });

            Assert.Equal(5, result.Data.Value);
            var seen = Assert.Single(cloud.Requests);
            Assert.Equal("Hall A & B", seen.Query["name"]);
            Assert.Equal("20", seen.Query["size"]);
        }

        [Fact]
        public async Task CustomHeaders_ReplaceStandardOnes_IgnoringCase()
        {
            using var cloud = new CloudPlatformStandin();
            cloud.Map("GET", "v1/web-backend-service/credit/balance", _ => CloudResponse.Ok(new { balance = 1 }));
            // A trailing slash on the base URL and a stale token: the path is still reached, and
            // the custom Authorization header supplies the valid token.
            var request = CloudApisRequest.ForPlatformNode(cloud.BaseUrl + "/", "node.example", "stale-token");

            // Custom header keys differ in case from the standard ones yet replace them, as DOMAIN
            // overriding Domain shows.
            var result = await request.GetAsync<Balance>("v1/web-backend-service/credit/balance",
                new Dictionary<string, string> { ["Authorization"] = cloud.AccessToken, ["DOMAIN"] = "other.node" });

            Assert.Equal(200, result.Code);
            var seen = Assert.Single(cloud.Requests);
            Assert.Equal(cloud.AccessToken, seen.Header("authorization"));
            Assert.Equal("other.node", seen.Header("Domain"));
        }

        [Fact]
        public async Task MissingNode_IsNodeUnavailable_AndCancellationIsRethrown()
        {
            // A blank host on a logged-in context and a blank anonymous domain on a logged-out one
            // both return code 512 with the message NodeUnavailable instead of throwing.
            var noHost = new CloudApisRequest(HttpsProtocol.CreateDefault(),
                new FixedCloudRequestContextFactory(Context(true, " ", "token", "http://127.0.0.1:1/")));
            var noDomain = new CloudApisRequest(HttpsProtocol.CreateDefault(),
                new FixedCloudRequestContextFactory(Context(false, "http://127.0.0.1:1/", "token", "")));

            foreach (var result in new[] { await noHost.PostAsync<object>("v1/a"), await noDomain.GetAsync<object>("v1/a") })
            {
                Assert.Equal(512, result.Code);
                Assert.Equal("NodeUnavailable", result.Message);
            }

            using var cloud = new CloudPlatformStandin();
            // An already-cancelled token makes the call throw an OperationCanceledException, and
            // the server records no request.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                CloudApisRequest.ForPlatformNode(cloud.BaseUrl, "node.example", cloud.AccessToken)
                    .PostAsync<object>(CloudPlatformStandin.FeedbackPath, cancellationToken: new CancellationToken(true)));
            Assert.Empty(cloud.Requests);
        }
    }
}
