/*
 * Checks SingleExportOperation, which holds one export's outcome. Whichever of cancel, complete or
 * fail comes first fixes Result, later attempts return false, and until one of them happens the
 * status is Running.
 */
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.UI.Common.Helper;
using Xunit;

namespace Program.Tests.UICommon
{
    public class SingleExportOperationTests
    {
        [Fact]
        public void TheFirstTerminalOutcomeWins()
        {
            var operation = new SingleExportOperation();

            Assert.True(operation.TryCancel());
            Assert.False(operation.TryComplete(true));
            Assert.False(operation.TryFail("late", ExportErrorCode.AccessDenied));

            // A cancellation carries no message.
            Assert.Equal(new SingleExportResult(SingleExportStatus.Canceled, null), operation.Result);
        }

        [Fact]
        public void FailuresWithoutACodeAreUnknownWhileAnUnsuccessfulCompletionHasNoCode()
        {
            var failed = new SingleExportOperation();
            failed.TryFail("disk gone");
            var incomplete = new SingleExportOperation();
            incomplete.TryComplete(false);

            Assert.Equal(new SingleExportResult(SingleExportStatus.Failed, "disk gone", ExportErrorCode.Unknown), failed.Result);
            // TryFail without a code records Unknown, while TryComplete(false) fails with neither
            // a message nor a code.
            Assert.Equal(new SingleExportResult(SingleExportStatus.Failed, null, null), incomplete.Result);
            Assert.Equal(SingleExportStatus.Running, new SingleExportOperation().Result.Status);
        }
    }
}
