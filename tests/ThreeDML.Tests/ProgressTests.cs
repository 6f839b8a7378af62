using Xunit;

namespace ThreeDML.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void ProgressMovesThroughRegisteredStepsByWeight()
        {
            long reported = 0;
            var token = new SynchronizationToken(null, (step, count) => reported += count);
            // Weight per step is total × invariant. Upload has 10 × 1 = 10 and merge 1 × 10 = 10,
            // so the sum is 20.
            var aggregator = token.BuildProgressAggregator;
            aggregator.RegisterProcess(new BuildProcess("upload", 10));
            aggregator.RegisterProcess(new BuildProcess("merge", 1, invariant: 10));
            Assert.Equal(2, aggregator.TotalProcesses);
            Assert.Equal(0, aggregator.CurrentProcessIndex);

            token.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
            token.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 5);
            Assert.Equal("upload", token.BuildProgressStatus.CurrentProcessName);
            Assert.Equal(10, aggregator.CurrentProcessTotal);
            // 5 done of upload's weight 10 gives 5 / 20 = 0.25.
            Assert.Equal(0.25, aggregator.TotalItemsDoneNormalized, 6);

            // A non-zero count replaces the step's total; the finished step counts whole.
            token.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 4);
            // Each ProcessStarted moves the 1-based index on, so the second step is index 2.
            Assert.Equal(2, aggregator.CurrentProcessIndex);
            Assert.Equal(4, aggregator.CurrentProcessTotal);
            // Merge now weighs 4 × 10 = 40 and the finished upload counts as 10, so 10 / 50 = 0.2.
            Assert.Equal(0.2, aggregator.TotalItemsDoneNormalized, 6);

            // Skipped items count as done the same as processed ones.
            token.ReportProgress(SynchronizationToken.Progress.ItemSkipped, 2);
            Assert.Equal(2, aggregator.CurrentProcessDone);
            // (10 + 2 × 10) / 50 = 0.6.
            Assert.Equal(0.6, aggregator.TotalItemsDoneNormalized, 6);
            Assert.Equal(System.TimeSpan.Zero, aggregator.GetCurrentProcessEstimatedTimeLeft());
            // The callback gets every count, ProcessStarted ones too: 0 + 5 + 4 + 2 = 11.
            Assert.Equal(11, reported);

            // Past the registered steps an unnamed step is added.
            token.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 3);
            Assert.Equal(3, aggregator.TotalProcesses);
            Assert.Equal(string.Empty, aggregator.CurrentProcessName);
        }

        [Fact]
        public void CancellationComesFromTheCallerOrTheToken()
        {
            bool callerCancels = false;
            // With a caller function, cancellation is the caller's answer OR'd with the token's
            // own flag.
            var token = new SynchronizationToken(() => callerCancels);
            Assert.False(token.CancelationRequested);
            callerCancels = true;
            Assert.True(token.CancelationRequested);
            // Clearing the token's flag cannot override a caller that still asks to cancel.
            token.CancelationRequested = false;
            Assert.True(token.CancelationRequested);

            var own = new SynchronizationToken();
            own.CancelationRequested = true;
            Assert.True(own.CancelationRequested);
        }
    }
}
