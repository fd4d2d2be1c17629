/*
 * Checks HttpsProtocol on its own: a POST carries headers, query parameters and a JSON body to a
 * full URL on the local server, and a blank URL comes back as code 400.
 */
using Brireria.Base.CloudPlatform;
using CloudPlatform.Standin;
using Xunit;

namespace Program.Tests.CloudPlatform
{
    public class HttpsProtocolTests
    {
        [Fact]
        public async Task Post_SendsBodyAndHeadersToTheFullUrl()
        {
            using var cloud = new CloudPlatformStandin();
            cloud.Map("POST", "v1/echo", r => CloudResponse.Ok(new { got = r.Body }));

            // Arguments in order: full URL, headers, query parameters, body; the echo route
            // returns the raw body text it received.
            var result = await HttpsProtocol.CreateDefault().PostAsync<Dictionary<string, string>>(
                cloud.BaseUrl + "v1/echo",
                new Dictionary<string, string> { ["language"] = "fr" },
                new Dictionary<string, string> { ["k"] = "v" },
                new { name = "led" });

            Assert.Equal(200, result.Code);
            Assert.Equal("{\"name\":\"led\"}", result.Data["got"]);
            var seen = Assert.Single(cloud.Requests);
            Assert.Equal("v", seen.Query["k"]);
            Assert.Equal("fr", seen.Header("language"));
        }

        [Fact]
        public async Task BlankUrl_Is400WithoutRequest()
        {
            // A whitespace-only URL is reported as code 400 in the result rather than thrown.
            var result = await HttpsProtocol.CreateDefault().GetAsync<object>(" ", new Dictionary<string, string>(), null, new object());

            Assert.Equal(400, result.Code);
        }
    }
}
