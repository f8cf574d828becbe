/*
 * Checks that MutableObservable delivers commits racing from two threads to each AllChangesAsync
 * subscriber, so that a follower keeping the last value matches GetCurrentState after every round.
 * A slow follower runs alongside it, and the assertion still expects the fast follower to be
 * current.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Xunit;

namespace Google.Draroro.Tests
{
    public class MutableObservableTests
    {
        [Fact]
        public async Task ConcurrentCommits_ReachEachFollowerInOrder()
        {
            var state = new MutableObservable<int>(0, null, null, false);
            using var cts = new CancellationTokenSource();
            int last = 0;
            // A slow follower first, as the state persister is, then one that keeps the last value.
            _ = FollowAsync(state, _ => Thread.Sleep(1), cts.Token);
            _ = FollowAsync(state, value => Volatile.Write(ref last, value), cts.Token);

            for (int round = 1; round <= 50; round++)
            {
                // Barrier(2) releases both tasks together so the two commits overlap; round 3, for
                // example, commits 6 and 7 in either order.
                using var barrier = new Barrier(2);
                int value = round * 2;
                await Task.WhenAll(
                    Task.Run(() => { barrier.SignalAndWait(); state.Commit(value, null, false); }),
                    Task.Run(() => { barrier.SignalAndWait(); state.Commit(value + 1, null, false); }));
                // Whichever of the pair landed last is the current state, and the follower must
                // have seen it by the time both Commit calls returned.
                Assert.Equal(state.GetCurrentState(), Volatile.Read(ref last));
            }

            cts.Cancel();
        }

        static async Task FollowAsync(MutableObservable<int> state, Action<int> onValue, CancellationToken ct)
        {
            await foreach (int value in state.AllChangesAsync(ct).ConfigureAwait(false))
            {
                onValue(value);
            }
        }
    }
}
