/*
 * Feeds text to SseStreamParser and checks the events it builds. Append calls back once for each
 * complete event, Flush returns an event that has no closing blank line, FeedLine takes a single
 * line, and Reset discards anything pending.
 */
using Brireria.Base.Network.Http.Sse;
using Xunit;

namespace Program.Tests.Network
{
    public class SseStreamParserTests
    {
        [Fact]
        public void Append_ChunksSplitAnywhere_YieldWholeEvents()
        {
            var parser = new SseStreamParser();
            var events = new List<SseEvent>();
            // The comment line is ignored and id 7 and event stage_start are kept. The two data
            // lines are joined with a newline after one leading space is dropped from each, giving
            // "{\"a\":" and " 1}". The blank line dispatches that event. The retry line is not
            // data, and "plain" is dispatched with the default type "message". CRLF and LF both
            // end lines.
            var stream = ": keep-alive\r\nid: 7\r\nevent: stage_start\r\ndata: {\"a\":\r\ndata:  1}\r\n\r\nretry: 10\ndata: plain\n\n";

            // Five-character chunks cut through field names, values and even CRLF pairs.
            foreach (var chunk in stream.Chunk(5))
            {
                // The callback fires only inside an Append call that completes an event.
                parser.Append(new string(chunk), events.Add);
            }

            Assert.Equal(2, events.Count);
            Assert.Equal(new SseEvent("stage_start", "{\"a\":\n 1}", "7"), events[0]);
            Assert.Equal(new SseEvent("message", "plain"), events[1]);
        }

        [Fact]
        public void Flush_DeliversUnterminatedLastEvent_AndIdAloneDispatchesNothing()
        {
            var parser = new SseStreamParser();
            var events = new List<SseEvent>();

            // The first event has only an id and no data, so its blank line dispatches nothing.
            // "event: done" with empty data stays pending because no blank line follows it.
            parser.Append("id: 1\n\nevent: done\ndata:", events.Add);
            var flushed = parser.Flush().ToList();

            Assert.Empty(events);
            Assert.Equal(new[] { new SseEvent("done", "") }, flushed);
            // A second Flush returns nothing, so Flush also clears what it delivered.
            Assert.Empty(parser.Flush());
        }

        [Fact]
        public void Reset_DropsPendingState()
        {
            var parser = new SseStreamParser();
            parser.FeedLine("event: error");
            parser.Append("data: half", _ => { });

            // Reset discards both the event type from FeedLine and the half data line from Append.
            parser.Reset();

            Assert.Empty(parser.FeedLine(""));
            Assert.Empty(parser.Flush());
        }
    }
}
