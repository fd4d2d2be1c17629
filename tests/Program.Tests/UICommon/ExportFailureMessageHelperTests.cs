/*
 * Checks how ExportFailureMessageHelper.Build chooses a failure message. It works from the item's
 * name, whether the item is a schedule, an error code and the producer's own text. A local
 * Resource lookup supplies format strings in which {0} takes the name, one for programs and one
 * for schedules.
 */
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.UI.Common.Helper;
using Xunit;

namespace Program.Tests.UICommon
{
    public class ExportFailureMessageHelperTests
    {
        /// <summary>
        /// Only the two keys that Build may request are known, and any other key throws
        /// KeyNotFoundException, failing the test.
        /// </summary>
        private static string Resource(string key) => key switch
        {
            "Program_Export_Failed_Retry" => "Program {0} could not be exported",
            "Schedule_Export_Failed_Retry" => "Schedule {0} could not be exported",
            _ => throw new KeyNotFoundException(key)
        };

        [Fact]
        public void AFailureWithoutItsOwnTextGetsTheResourceTextForTheKind()
        {
            // The DiskUnavailable detail text is dropped, and the schedule format is filled with
            // Lobby.
            var text = ExportFailureMessageHelper.Build("Lobby", isSchedule: true, ExportErrorCode.DiskUnavailable, "IO error 5", Resource);

            Assert.Equal("Schedule Lobby could not be exported", text);
        }

        [Fact]
        public void TheProducersTextIsUsedOnlyForCodesThatCarryADiagnosticSignal()
        {
            // AccessDenied and a null code keep the producer's text, while whitespace-only text,
            // or a code such as Cancelled, falls back to the program format.
            Assert.Equal("No write access to E:\\", ExportFailureMessageHelper.Build("A", false, ExportErrorCode.AccessDenied, "No write access to E:\\", Resource));
            Assert.Equal("Only 2 MB free", ExportFailureMessageHelper.Build("A", false, null, "Only 2 MB free", Resource));
            Assert.Equal("Program A could not be exported", ExportFailureMessageHelper.Build("A", false, ExportErrorCode.InsufficientDiskSpace, "   ", Resource));
            Assert.Equal("Program A could not be exported", ExportFailureMessageHelper.Build("A", false, ExportErrorCode.Cancelled, "user stopped", Resource));
        }

        [Fact]
        public void TheOlderBllCodesAreClassifiedAndSuccessIsRejected()
        {
            // The export BLLs still report their older codes; each must map, never reach "Unmapped".
            foreach (var code in new[]
                     {
                         ExportErrorCode.SpaceNotEnough, ExportErrorCode.Cancel, ExportErrorCode.MediaMissing,
                         ExportErrorCode.SourceInvalid, ExportErrorCode.CopyFailed, ExportErrorCode.ProtocolFailed,
                         ExportErrorCode.CommandWriteFailed, ExportErrorCode.ProgramMissing,
                         ExportErrorCode.TranscodeFailed, ExportErrorCode.ThumbnailMissing
                     })
            {
                // Every older code must yield a non-empty message.
                Assert.False(string.IsNullOrEmpty(ExportFailureMessageHelper.Build("A", false, code, null, Resource)));
            }

            // Success is not a failure, so Build rejects it with ArgumentException.
            Assert.Throws<ArgumentException>(() => ExportFailureMessageHelper.Build("A", false, ExportErrorCode.Success, null, Resource));
        }
    }
}
