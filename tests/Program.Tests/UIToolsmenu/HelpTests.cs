using Brireria.Bll.EvaluationFeedback;
using Brireria.Bll.Software.CheckUpdate;
using Brireria.Core.EvaluationFeedback;
using Brireria.UI.Toolsmenu.ViewModel.Help.CheckUpdate;
using Brireria.UI.Toolsmenu.ViewModel.Help.EvaluationFeedback;
using CloudPlatform.Standin;
using Config;
using Program.Tests.Bll.Cloud;
using Xunit;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// Help menu: check for updates then download the package, and rating and feedback, against the cloud stand-in.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class HelpTests
    {
        [Fact]
        public async Task TheReleaseTheStandinOffersIsFoundByTheCheckAndDownloaded()
        {
            using var session = new CloudSession();
            // Saved so the finally block can restore the shared domain URL even when an assertion
            // fails.
            var before = CommonUrl.DomainUrl;
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "release-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                CommonUrl.DomainUrl = session.Cloud.BaseUrl;
                // as the stand-in started with a file and a version code: bytes that are no UTF-8 text
                var package = Path.Combine(folder, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
                var bytes = new byte[] { 0x4D, 0x5A, 0x90, 0x00, 0xFF, 0xFE };
                File.WriteAllBytes(package, bytes);
                // Offers a version code one above the running app's, so the check reports it as an
                // update.
                session.Cloud.OfferRelease(package, (CommonAppConfig.VersionCode + 1).ToString());
                Brireria.Bll.Model.CheckUpdate.CheckUpdateResult found = null;
                // The callback's result data holds the address, version and size string the
                // download window needs.
                await CheckUpdateService.Instance.CheckUpdate(r => found = r.Data);

                // what CheckUpdateViewModel.UpdateVersion hands the download window
                var download = new DownloadUpdateViewModel(found.DownloadAddress, found.ProductVersion, long.Parse(found.Size), null);
                Assert.True(await download.DownloadFileAsync());

                // The file must match byte for byte, so any text decoding on the way would fail
                // this check.
                Assert.Equal(bytes, File.ReadAllBytes(download.LocalPath));
                // A completed download reports 100, is marked complete and is not marked failed.
                Assert.Equal((100, true, false), (download.Progress, download.IsDownloadCompleted, download.IsDownloadFailed));
                File.Delete(download.LocalPath);

                // a package that is gone fails and can be retried
                session.Cloud.Map("GET", "downloads/" + Path.GetFileName(package), _ => CloudResponse.Json(404, new { }));
                Assert.False(await download.DownloadFileAsync());
                // The same view model can start again after a success, and this time it records
                // the failure.
                Assert.True(download.IsDownloadFailed);
            }
            finally
            {
                CommonUrl.DomainUrl = before;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task RatingsAndTextAreSubmittedAndBusyIsReported()
        {
            using var session = new CloudSession();
            var before = CommonUrl.DomainUrl;
            try
            {
                CommonUrl.DomainUrl = session.Cloud.BaseUrl;
                var viewModel = new EvaluationFeedbackViewModel(EvaluationFeedbackService.CreateDefault());
                var statuses = new List<FeedbackSubmitStatus>();
                viewModel.SubmitCompleted += statuses.Add;
                // One rating and some text, enough for a submission to be allowed.
                viewModel.DimFunction = 5;
                viewModel.Content = "works";

                await viewModel.SubmitCommand.ExecuteAsync(null);
                session.Cloud.FeedbackBusy = true;
                await viewModel.SubmitCommand.ExecuteAsync(null);

                // One status per submission, in order: the first succeeded and the second was
                // reported busy.
                Assert.Equal(new[] { FeedbackSubmitStatus.Success, FeedbackSubmitStatus.Busy }, statuses);
                Assert.Contains(session.Cloud.Requests, r => r.Path == CloudPlatformStandin.FeedbackPath && r.Body.Contains("works"));
            }
            finally
            {
                CommonUrl.DomainUrl = before;
            }
        }

        /// <summary>
        /// A feedback service that records the model it got and answers only when Answer is
        /// completed; this test never completes it, so only cancellation ends a submission.
        /// </summary>
        private sealed class HeldFeedbackService : IEvaluationFeedbackService
        {
            public TaskCompletionSource<FeedbackSubmitStatus> Answer { get; } = new();

            public EvaluationFeedbackModel Sent { get; private set; }

            public async Task<FeedbackSubmitStatus> SubmitAsync(EvaluationFeedbackModel model, CancellationToken cancellationToken)
            {
                Sent = model;
                // Waits for the held answer; a cancelled token ends the wait with an exception in
                // place of a status.
                return await Answer.Task.WaitAsync(cancellationToken);
            }
        }

        [Fact]
        public async Task FeedbackNeedsARatingOrTextWithinLimitsAndKeepsItsValuesWhileSending()
        {
            var service = new HeldFeedbackService();
            var viewModel = new EvaluationFeedbackViewModel(service);
            // Nothing rated and no text: submitting is not allowed.
            Assert.False(viewModel.CanSubmit);
            viewModel.Content = "   ";
            // Text that is only white space does not count as text.
            Assert.False(viewModel.CanSubmit);
            viewModel.DimEasy = 6;
            // A rating of 6 is out of range and does not count as a rating.
            Assert.False(viewModel.CanSubmit);
            viewModel.DimEasy = 3;
            // A rating in range is enough on its own.
            Assert.True(viewModel.CanSubmit);
            viewModel.Content = new string('x', EvaluationFeedbackViewModel.MaxContentLength + 1);
            // One character over MaxContentLength blocks submitting even with a valid rating.
            Assert.False(viewModel.CanSubmit);
            viewModel.Content = "ok";

            var statuses = new List<FeedbackSubmitStatus>();
            viewModel.SubmitCompleted += statuses.Add;
            // Not awaited: the held service keeps this submission pending.
            var sending = viewModel.SubmitCommand.ExecuteAsync(null);
            viewModel.Content = "changed";
            viewModel.DimEasy = 1;
            // This second submit has to return while the first is still held, or the await would
            // never finish.
            await viewModel.SubmitCommand.ExecuteAsync(null);
            // The edits made during the pending submission did not stick, and the view model is
            // still submitting.
            Assert.Equal(("ok", 3, true), (viewModel.Content, viewModel.DimEasy, viewModel.IsSubmitting));

            // cancelling drops the result
            viewModel.CancelSubmit();
            // Cancelling lets the pending submission finish without reporting any status.
            await sending;
            Assert.Empty(statuses);
            Assert.False(viewModel.IsSubmitting);
        }
    }
}
