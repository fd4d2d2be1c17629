/*
 * Checks the cloud client's decision rules without a network. These are how business codes map to
 * error kinds, where the gateway finds an error code, which history record it picks, and how cloud
 * step names and indexes map to local steps. They also cover how SSE frames are classified, when
 * waiting on a record gives up, and how the upload loop stops. Gateways here get a scripted
 * invoker that ignores the request and replays fixed replies.
 */
using Brireria.Base.Network.Http.Sse;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Xunit;

namespace Program.Tests.AiCommon
{
    public class AiCommonRuleTests
    {
        /// <summary>
        /// Returns the replies in order and repeats the last one once they run out; for example, a
        /// single 500 reply answers every call.
        /// </summary>
        private static AiCommonGateway Scripted(params (int Status, string Body)[] replies)
        {
            var n = 0;
            return new AiCommonGateway((_, _, _, _) =>
            {
                var (status, body) = replies[Math.Min(n++, replies.Length - 1)];
                return Task.FromResult(new AiCommonRawHttpResult { StatusCode = status, Body = body });
            });
        }

        [Theory]
        [InlineData(401, AiCommonErrorKind.Relogin)]
        [InlineData(102002, AiCommonErrorKind.Busy)]
        [InlineData(12003, AiCommonErrorKind.MutexDialog)]
        [InlineData(13100, AiCommonErrorKind.Upgrade)]
        [InlineData(13301, AiCommonErrorKind.Credit)]
        [InlineData(50130, AiCommonErrorKind.AuditToast)]
        [InlineData(50139, AiCommonErrorKind.AuditToast)]
        [InlineData(50140, AiCommonErrorKind.Toast)]
        [InlineData(-999, AiCommonErrorKind.Toast)]
        public void ErrorPolicy_MapsBusinessCodesToKinds(int code, AiCommonErrorKind kind)
        {
            var dto = AiCommonErrorPolicy.Map(code, "d");

            // The detail passed in comes back unchanged as the message key.
            Assert.Equal((code, kind, "d"), (dto.Code, dto.Kind, dto.MessageKey));
        }

        /// <summary>
        /// A transport 401 wins over any body code. On other statuses the first code found in
        /// error.details wins over error.code. A non-object error, a fractional code or a non-JSON
        /// body gives -999.
        /// </summary>
        [Theory]
        [InlineData(401, "{\"data\":{\"error\":{\"code\":13301}}}", 401)]
        [InlineData(500, "{\"error\":{\"details\":{\"a\":{\"msg\":\"x\"},\"b\":{\"code\":\"12003\"}},\"code\":1}}", 12003)]
        [InlineData(500, "{\"error\":{\"code\":13100}}", 13100)]
        [InlineData(200, "{\"data\":{\"error\":\"boom\"}}", -999)]
        [InlineData(200, "{\"error\":{\"code\":1.5}}", -999)]
        [InlineData(502, "not json", -999)]
        public async Task Gateway_ResolvesErrorCodeFromTransportAndBody(int status, string body, int expected)
        {
            var error = await Scripted((status, body)).DeleteHistoryAsync(1);

            Assert.Equal(expected, error!.Code);
        }

        /// <summary>
        /// Id 42 is matched whether it is sent as a number or a string, with or without the data
        /// wrapper. A single record is returned even when its id differs. Two records without 42
        /// give null, and null data gives no record and no error.
        /// </summary>
        [Theory]
        [InlineData("{\"data\":{\"value\":[{\"id\":1,\"status\":2},{\"id\":\"42\",\"status\":5}]}}", 42L)]
        [InlineData("{\"value\":[{\"id\":7,\"status\":2}]}", 7L)]
        [InlineData("{\"value\":[{\"id\":7},{\"id\":8}]}", null)]
        [InlineData("{\"data\":null}", null)]
        public async Task Gateway_HistoryStatus_PicksRecordOfThatId(string body, long? expectedId)
        {
            var (record, error) = await Scripted((200, body)).GetHistoryStatusAsync(42);

            Assert.Null(error);
            Assert.Equal(expectedId, record?.Id);
        }

        /// <summary>
        /// A known name wins after trimming but is matched case-sensitively, so Render falls back
        /// to its index. An unknown name also falls back, and an index out of range gives null.
        /// </summary>
        [Theory]
        [InlineData("htmlGeneration", null, 1)]
        [InlineData(" render ", null, 3)]
        [InlineData("validation", 0, 4)]
        [InlineData("Render", 1, 2)]
        [InlineData("unknown", 5, 4)]
        [InlineData(null, 0, 1)]
        [InlineData(null, 6, null)]
        [InlineData(null, -1, null)]
        public void StepMapping_NameFirstThenIndex(string name, int? index, int? expected)
        {
            Assert.Equal(expected, AiCommonSseEventParser.MapBeautifyCloudStepToLocal(name, index));
        }

        /// <summary>
        /// Unknown event types are ignored even when they carry a step name, and event types match
        /// in any case. stage_done reads stepIndex, even as a string, and text from a nested data
        /// object. narration takes non-JSON data as its subtitle, and a non-JSON stage_start still
        /// counts as progress with nothing set.
        /// </summary>
        [Theory]
        [InlineData("pulse", "{\"stepName\":\"render\"}", AiCommonSseSignalKind.Ignored, null, null)]
        [InlineData("message", "{\"stepName\":\"render\"}", AiCommonSseSignalKind.Ignored, null, null)]
        [InlineData("DONE", "", AiCommonSseSignalKind.DoneHint, null, null)]
        [InlineData("error", "{\"stepName\":\"render\"}", AiCommonSseSignalKind.ErrorHint, null, null)]
        [InlineData("stage_done", "{\"data\":{\"stepIndex\":\"4\",\"text\":\"Uploading\"}}", AiCommonSseSignalKind.Progress, 4, "Uploading")]
        [InlineData("narration", "plain words", AiCommonSseSignalKind.Progress, null, "plain words")]
        [InlineData("stage_start", "not json", AiCommonSseSignalKind.Progress, null, null)]
        public void SseParse_ClassifiesFrames(string type, string data, AiCommonSseSignalKind kind, int? step, string subtitle)
        {
            var parsed = AiCommonSseEventParser.Parse(new SseEvent(type, data), AiCommonSseEventParser.MapBeautifyCloudStepToLocal);

            Assert.Equal(kind, parsed.Kind);
            Assert.Equal((step, subtitle), (parsed.Progress?.StepIndex, parsed.Progress?.Subtitle));
        }

        /// <summary>
        /// Each entry gives the replies, the expected poll count, the final error code and whether
        /// the failed result carries the record.
        /// </summary>
        public static TheoryData<(int, string)[], int, int, bool> WaitScripts => new()
        {
            // 401 ends the wait at once.
            { new[] { (401, "") }, 1, 401, false },
            // Ten poll errors in a row end it.
            { new[] { (500, "") }, 10, -999, false },
            // A good poll resets the streak; a failed record carries its error code.
            {
                Enumerable.Repeat((500, ""), 9).Append((200, "{\"value\":[{\"id\":5,\"status\":2}]}"))
                    .Concat(Enumerable.Repeat((500, ""), 9)).Append((200, "{\"value\":[{\"id\":5,\"status\":6,\"errorCode\":60009}]}")).ToArray(),
                20, 60009, true
            },
            // A failed record without code gives -999.
            { new[] { (200, "{\"value\":[{\"id\":5,\"status\":6}]}") }, 1, -999, true },
        };

        [Theory]
        [MemberData(nameof(WaitScripts))]
        public async Task WaitAsync_TerminalRules(( int, string)[] replies, int expectedPolls, int expectedCode, bool hasRecord)
        {
            var polls = 0;
            var n = 0;
            var gateway = new AiCommonGateway((_, _, _, _) =>
            {
                polls++;
                var (status, body) = replies[Math.Min(n++, replies.Length - 1)];
                return Task.FromResult(new AiCommonRawHttpResult { StatusCode = status, Body = body });
            });

            // With no SSE source and a zero interval, the waiter only polls, back to back.
            var result = await new AiCommonHistoryWaiter(gateway, pollInterval: TimeSpan.Zero).WaitAsync(5);

            Assert.False(result.IsSuccess);
            // The third script shows the streak rule: nine failures, a good poll, nine more
            // failures and a failed record make 20 polls without giving up.
            Assert.Equal((expectedPolls, expectedCode, hasRecord), (polls, result.Error!.Code, result.Record != null));
        }

        [Theory]
        [InlineData("blank-url", 2, "oss-upload-failed:b")]
        [InlineData("throws", 2, "upload refused")]
        [InlineData("blank-path", 1, "local-path-empty")]
        public async Task OssUpload_StopsAtFirstFailure(string failure, int items, string detail)
        {
            var tried = new List<string>();
            var uploader = new AiCommonOssUploader((path, _) =>
            {
                tried.Add(path);
                if (path == "b" && failure == "throws")
                    throw new IOException("upload refused");
                // File b gets a blank URL, which counts as a failed upload.
                return Task.FromResult(path == "b" ? " " : "u-" + path);
            });

            // In the blank-path case the second entry is blank, so it fails before the delegate is
            // called and adds no item.
            var result = await uploader.UploadAsync(new[] { "a", failure == "blank-path" ? " " : "b", "c" });

            Assert.False(result.IsSuccess);
            Assert.Equal(items, result.Items.Count);
            Assert.Equal(new[] { true, false }.Take(items), result.Items.Select(i => i.IsSuccess));
            // Every stop uses code -999, and the detail names the failing file, the exception
            // message or the blank path.
            Assert.Equal((-999, detail), (result.Error!.Code, result.Error.MessageKey));
            // Nothing after the first failure is tried.
            Assert.DoesNotContain("c", tried);
        }
    }
}
