/*
 * Runs EvaluationFeedbackCore against a CloudPlatformStandin whose recorded Requests show what, if
 * anything, was sent. ForNode builds a core aimed at the standin's BaseUrl with a chosen token.
 * The first test instead uses the parameterless constructor, which takes its address from the
 * static CommonUrl.DomainUrl and a current user set through CommonAppConfig. Because that state is
 * shared and static, the class sits in the CommonAppConfig collection and puts DomainUrl back
 * afterwards. The tests cover the body that is sent, the input bounds checked before any request,
 * and how cloud answers, cancellation and an unreachable target map to result values.
 */
using Brireria.Base.CloudPlatform;
using Brireria.Core.EvaluationFeedback;
using CloudPlatform.Standin;
using Config;
using Config.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.EvaluationFeedback
{
    /// <summary>
    /// Joining the CommonAppConfig collection keeps xUnit from running these tests in parallel with
    /// other tests in that collection, which change the same static configuration.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class EvaluationFeedbackCoreTests
    {
        /// <summary>
        /// A null token falls back to the standin's own AccessToken, so only a caller that passes
        /// an explicit wrong token gets the rejected-token path tested below.
        /// </summary>
        private static EvaluationFeedbackCore ForNode(CloudPlatformStandin cloud, string token = null)
            => new(new EvaluationFeedbackRequest(CloudApisRequest.ForPlatformNode(cloud.BaseUrl, "node.example", token ?? cloud.AccessToken)));

        [Fact]
        public async Task Submit_PostsTrimmedFeedbackToTheCloud()
        {
            // The standin is disposed at the end of the method by the using declaration, after the
            // finally block has restored DomainUrl.
            using var cloud = new CloudPlatformStandin();
            // The previous value is saved so the finally block can restore it whether or not the
            // asserts pass.
            var before = CommonUrl.DomainUrl;
            try
            {
                // The parameterless core takes its address from this static, so it has to be set
                // before the core is constructed.
                CommonUrl.DomainUrl = cloud.BaseUrl;
                // Installs a blank current user, with false as the second argument, so the
                // submission does not depend on whichever user an earlier test left.
                CommonAppConfig.UpdateCurrentUserInfo(new CloudUserInfo(), false);

                var result = await new EvaluationFeedbackCore().SubmitAsync(
                    new EvaluationFeedbackModel(5, 4, 3, 2, 1, "  works well  "), CancellationToken.None);

                // Success is expected only after the request reached the standin, as the single
                // recorded request below confirms.
                Assert.Equal(EvaluationFeedbackResult.Success, result);
                // Assert.Single fails if the core sent more than one request, for example a retry.
                var seen = Assert.Single(cloud.Requests);
                // Method and path are compared together as one tuple, so a failure shows both
                // values.
                Assert.Equal(("POST", CloudPlatformStandin.FeedbackPath), (seen.Method, seen.Path));
                var body = JObject.Parse(seen.Body);
                // Surrounding spaces are stripped before sending: "  works well  " arrives as
                // "works well".
                Assert.Equal("works well", (string)body["content"]);
                // The first rating, 5, goes into dimFunction and the fifth, 1, into
                // dimProfessional; the distinct values show that the order is kept.
                Assert.Equal(5, (int)body["dimFunction"]);
                Assert.Equal(1, (int)body["dimProfessional"]);
            }
            finally
            {
                CommonUrl.DomainUrl = before;
            }
        }

        [Fact]
        public async Task Validation_RejectsOutOfBoundsInputBeforeAnyRequest()
        {
            using var cloud = new CloudPlatformStandin();
            var core = ForNode(cloud);
            // Each model breaks one bound: a rating below 0, a rating above 5, 801 characters of
            // text, text that is blank after trimming with every rating 0, and null text with
            // every rating 0.
            var rejected = new[]
            {
                new EvaluationFeedbackModel(-1, 0, 0, 0, 0, "x"),
                new EvaluationFeedbackModel(0, 0, 0, 0, 6, "x"),
                new EvaluationFeedbackModel(1, 1, 1, 1, 1, new string('a', 801)),
                new EvaluationFeedbackModel(0, 0, 0, 0, 0, "   "),
                new EvaluationFeedbackModel(0, 0, 0, 0, 0, null),
            };

            foreach (var model in rejected)
            {
                // The same core is reused, so one rejection does not leave state behind that
                // affects the next model.
                Assert.Equal(EvaluationFeedbackResult.ValidationRejected, await core.SubmitAsync(model, CancellationToken.None));
            }
            // Rejection happens before sending, so the standin recorded no request for any of the
            // five models.
            Assert.Empty(cloud.Requests);

            // Edges that pass: 800 chars after trimming, one rating with no text, text with no rating.
            Assert.Equal(EvaluationFeedbackResult.Success,
                await core.SubmitAsync(new EvaluationFeedbackModel(5, 5, 5, 5, 5, " " + new string('a', 800) + " "), CancellationToken.None));
            // A single rating of 1 is enough even when the text is empty.
            Assert.Equal(EvaluationFeedbackResult.Success,
                await core.SubmitAsync(new EvaluationFeedbackModel(0, 0, 0, 0, 1, ""), CancellationToken.None));
            // Text alone is enough even when every rating is 0.
            Assert.Equal(EvaluationFeedbackResult.Success,
                await core.SubmitAsync(new EvaluationFeedbackModel(0, 0, 0, 0, 0, "a"), CancellationToken.None));
            // Three accepted models give exactly three requests, one each.
            Assert.Equal(3, cloud.Requests.Count);
        }

        [Fact]
        public async Task Answers_MapToBusyOrFailed()
        {
            using var cloud = new CloudPlatformStandin();
            var model = new EvaluationFeedbackModel(3, 3, 3, 3, 3, "ok");

            // With FeedbackBusy set, the standin answers in the way that the core reports as Busy.
            cloud.FeedbackBusy = true;
            Assert.Equal(EvaluationFeedbackResult.Busy, await ForNode(cloud).SubmitAsync(model, CancellationToken.None));

            cloud.FeedbackBusy = false;
            // A token the standin does not accept yields Failed rather than Busy.
            Assert.Equal(EvaluationFeedbackResult.Failed, await ForNode(cloud, "wrong-token").SubmitAsync(model, CancellationToken.None));

            // Cancellation while sending and an unreachable node both come back as Failed.
            using var cts = new CancellationTokenSource();
            // The handler cancels the caller's token while the request is in flight and sleeps 200
            // ms, so the cancellation happens before any reply can arrive.
            cloud.Map("POST", CloudPlatformStandin.FeedbackPath, _ => { cts.Cancel(); Thread.Sleep(200); return CloudResponse.Ok(new { }); });
            // Cancellation is expected to come back as Failed instead of an
            // OperationCanceledException.
            Assert.Equal(EvaluationFeedbackResult.Failed, await ForNode(cloud).SubmitAsync(model, cts.Token));
            // This core is built from a fixed request context instead of through ForNode, so it is
            // not aimed at the standin.
            var noNode = new EvaluationFeedbackCore(new EvaluationFeedbackRequest(new CloudApisRequest(HttpsProtocol.CreateDefault(),
                new FixedCloudRequestContextFactory(new CloudRequestContext(true, "", "", "", "", "en-US", "1", 1)))));
            // The failed send is reported as Failed rather than thrown.
            Assert.Equal(EvaluationFeedbackResult.Failed, await noNode.SubmitAsync(model, CancellationToken.None));
        }
    }
}
