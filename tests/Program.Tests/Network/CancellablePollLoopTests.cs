/*
 * Checks that CancellablePollLoop.RunAsync keeps calling its probe at the given interval until the
 * probe returns false, and that a cancelled token makes it throw and stop calling the probe.
 */
using Brireria.Base.Network.Http.Poll;
using Xunit;

namespace Program.Tests.Network
{
    public class CancellablePollLoopTests
    {
        [Fact]
        public async Task RunAsync_ProbesUntilFalse()
        {
            var calls = 0;

            // The probe returns true on calls 1 and 2 and false on call 3, so the loop ends after
            // exactly three calls.
            await CancellablePollLoop.RunAsync(TimeSpan.FromMilliseconds(1),
                _ => Task.FromResult(++calls < 3));

            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task RunAsync_Cancellation_ThrowsAndStopsProbing()
        {
            using var cts = new CancellationTokenSource();
            var calls = 0;

            // The probe cancels during its first call; with a one-minute interval, the loop has to
            // notice the cancellation during the wait rather than after it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                CancellablePollLoop.RunAsync(TimeSpan.FromMinutes(1), _ =>
                {
                    calls++;
                    cts.Cancel();
                    return Task.FromResult(true);
                }, cts.Token));
            // The token is already cancelled here, so the run throws without calling the probe,
            // and calls stays at 1.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                CancellablePollLoop.RunAsync(TimeSpan.Zero, _ => { calls++; return Task.FromResult(true); }, cts.Token));

            Assert.Equal(1, calls);
        }
    }
}
