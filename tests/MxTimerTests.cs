/*
 * Exercises MxTimer in three modes: a single delayed tick that carries the state passed to Start,
 * a periodic tick that Stop ends, and a countdown that reports the time left on each tick and then
 * calls onCountDownEnd. Ticks pass from the timer's callback to the test thread through blocking
 * collections taken with timeouts, so a missing tick fails the test instead of hanging it.
 */
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class MxTimerTests
    {
        [Fact]
        public void RunsOnceOrPeriodicallyOrAsACountdownWithItsState()
        {
            var once = new BlockingCollection<object>();
            // A callback and a single due time with no period give a one-shot timer.
            using (var timer = new MxTimer(t => once.Add(t.stateObject), 50))
            {
                timer.Start("state");
                Assert.True(once.TryTake(out var state, 5000), "no one-shot tick");
                Assert.Equal("state", state);
                Assert.False(once.TryTake(out _, 300), "a one-shot timer fired twice");
            }

            var ticks = new BlockingCollection<int>();
            // A zero due time and a period of 50 give a repeating timer.
            using (var timer = new MxTimer(t => ticks.Add(1), 0, 50))
            {
                timer.Start();
                for (int i = 0; i < 3; i++) Assert.True(ticks.TryTake(out _, 5000), "no periodic tick");
                timer.Stop();
                Assert.True(timer.isStop, "not stopped");
                // Ticks already queued when Stop ran are drained first, so only a tick fired after
                // Stop can fail the next check.
                while (ticks.TryTake(out _, 200)) { }
                Assert.False(ticks.TryTake(out _, 300), "a stopped timer still fires");
            }

            var left = new BlockingCollection<int>();
            var ended = new ManualResetEventSlim();
            // A step of 200 and a total of 600 give a countdown.
            using (var timer = new MxTimer(t => left.Add(t.countDown), 0, 200, 600))
            {
                timer.onCountDownEnd = t => ended.Set();
                timer.Start();
                Assert.True(ended.Wait(5000), "no onCountDownEnd");
                // The callback sees 600, 400, 200 and 0: one tick at the start, then one per
                // 200-step until nothing is left, after which the timer stops itself.
                Assert.Equal(new[] { 600, 400, 200, 0 }, left.ToArray());
                Assert.True(timer.isStop, "countdown not stopped");
                Assert.Equal(0f, timer.secondLeft);
            }
        }
    }
}
