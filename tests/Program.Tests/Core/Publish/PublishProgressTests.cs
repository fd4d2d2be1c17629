using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Xunit;

namespace Program.Tests.Core.Publish
{
    /// <summary>
    /// The publish steps that run without a device: preprocessing progress (rotate/transcode)
    /// bridged into the task-center band 0–30, the transfer band 30–100, and the rotate
    /// callback of the native media library.
    /// </summary>
    public class PublishProgressTests
    {
        [Fact]
        public void PreprocessingFillsTheFirstThirtyPercentOfTheTask()
        {
            // what the task center shows: the publish executors map each bridged report through the stage table
            var shown = new List<(CustomTaskStatus Status, int Progress)>();
            var bridge = PublishPreprocessProgressMapper.BridgeToProgressCallback((s, p) =>
                shown.Add((s, (int)ITaskExecutor.CalculateOverallProgress(s, p, PublishUtils.GetProgressRange()))));

            bridge(new PublishPreprocessProgress(PublishPreprocessPhase.Rotating, 12.5));
            bridge(new PublishPreprocessProgress(PublishPreprocessPhase.Transcoding, 50));
            bridge(new PublishPreprocessProgress(PublishPreprocessPhase.Transcoding, 100));
            bridge(new PublishPreprocessProgress(PublishPreprocessPhase.Transcoding, 140));

            // Every phase is reported as program transcoding and fills 0–30 once: 12.5 % is 3, half is 15, done is 30.
            Assert.Equal(new[] { (CustomTaskStatus.TranscodingProgram, 3), (CustomTaskStatus.TranscodingProgram, 15), (CustomTaskStatus.TranscodingProgram, 30), (CustomTaskStatus.TranscodingProgram, 30) }, shown);
            Assert.Null(PublishPreprocessProgressMapper.BridgeToProgressCallback(null));
        }

        [Fact]
        public void ProgressBandRules()
        {
            // The transfer stage fills 30–100, clamped first.
            Assert.Equal(65, PublishUtils.ResolvePublishOverallProgress(CustomTaskStatus.TransferingFile, 50));
            Assert.Equal(100, PublishUtils.ResolvePublishOverallProgress(CustomTaskStatus.TransferingFile, 130));
            Assert.Equal(30, PublishUtils.ResolvePublishOverallProgress(CustomTaskStatus.TransferingFile, -4));
            // Kept-for-compatibility states have an empty band; states without a band pass through.
            Assert.Equal(0, PublishUtils.ResolvePublishOverallProgress(CustomTaskStatus.UploadFile, 80));
            Assert.Equal(40, PublishUtils.ResolvePublishOverallProgress(CustomTaskStatus.Running, 40));

            // U-disk export wants a whole 0–100 value.
            Assert.Equal(50, PublishPreprocessProgressMapper.ToUdishTranscodingInternal(new PublishPreprocessProgress(PublishPreprocessPhase.Transcoding, 50.5)));
            Assert.Equal(100, PublishPreprocessProgressMapper.ToUdishTranscodingInternal(new PublishPreprocessProgress(PublishPreprocessPhase.Transcoding, 101)));
        }

        [Theory]
        [InlineData("42", 42)]
        [InlineData(" 150 ", 100)]
        [InlineData("{\"progress\": 55.5, \"file\":\"a\"}", 55)]
        [InlineData("{\"status\":\"Completed\",\"progress\":10}", 100)]
        [InlineData("{\"progress\":\"60\"}", 0)]
        [InlineData("rotating", 0)]
        [InlineData("", 0)]
        public void RotatePayloadsReadAsPercent(string payload, int percent)
        {
            Assert.Equal(percent, VideoRotationCbbCallback.ParseProgressPercent(payload));
        }

        [Fact]
        public void RotateCallbackRules()
        {
            var progress = new List<double>();
            int cancels = 0;

            // Second of four files at 50 %: (100 + 50) / 400.
            VideoRotationCbbCallback.Handle(0, "50", 1, 4, progress.Add, cancelRequested: false, () => cancels++);
            // An error code reports nothing, but a pending cancel is still passed on.
            VideoRotationCbbCallback.Handle(-1, "90", 1, 4, progress.Add, cancelRequested: true, () => cancels++);
            VideoRotationCbbCallback.Handle(0, "100", 0, 0, progress.Add, cancelRequested: false, null);

            Assert.Equal(new[] { 37.5, 100 }, progress);
            Assert.Equal(1, cancels);
            Assert.True(VideoRotationCbbCallback.IsUserCancel(VideoRotationCbbCallback.UserCancelCode));
            Assert.False(VideoRotationCbbCallback.IsUserCancel(0));
        }
    }
}
