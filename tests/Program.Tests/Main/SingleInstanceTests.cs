/*
 * Checks the named-pipe hand-over between two SingleInstanceManager objects in one process. Before
 * any server listens, the send reports no running copy. Once StartServer has run, the same link
 * arrives unchanged through OnShortUrlReceived.
 */
using Main;
using Xunit;

namespace Program.Tests.Main
{
    /// <summary>
    /// A second start hands its link to the running copy over the named pipe.
    /// </summary>
    public class SingleInstanceTests
    {
        [Fact]
        public async Task Link_GoesToTheRunningCopy_OnlyOnceItsServerListens()
        {
            var secondStart = new SingleInstanceManager();
            Assert.False(secondStart.HasRunningInstanceAndSendUrl("viplex://login?token=t1"));

            var running = new SingleInstanceManager();
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // raises OnShortUrlReceived.
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            running.OnShortUrlReceived += url => received.TrySetResult(url);
            running.StartServer();

            // The blocking send runs on the thread pool so the test thread stays free while the
            // pipe server accepts.
            Assert.True(await Task.Run(() => secondStart.HasRunningInstanceAndSendUrl("viplex://login?token=t2&key=k")));
            // The ten-second limit turns a lost message into a TimeoutException instead of a hung
            // test.
            var got = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("viplex://login?token=t2&key=k", got);
        }
    }
}
