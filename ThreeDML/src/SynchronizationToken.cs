namespace ThreeDML
{
    using System;

    /// <summary>
    /// Provides interaction parameters for UplinkDbLib operations that allows the caller to track progress and cancel requests.
    /// </summary>
    public class SynchronizationToken
    {
        /// <summary>
        /// Function used to check CancelationRequested
        /// </summary>
        private Func<bool> cancelationRequestedDelegate;

        /// <summary>
        /// Flag used to track cancelation
        /// </summary>
        private bool _cancelationRequested = false;

        /// <summary>
        /// Callers get a read-only view of the aggregator that ReportProgress updates.
        /// </summary>
        public IBuildProgressStatus BuildProgressStatus => this.BuildProgressAggregator;

        internal BuildProgressAggregator BuildProgressAggregator { get; set; }

        /// <summary>
        ///  An enum to track progress 
        /// </summary>
        public enum Progress
        {
            /// <summary>
            /// The main loop has begun to iterate
            /// </summary>
            ProcessStarted,

            /// <summary>
            /// An item has been processed
            /// </summary>
            ItemProcessed,

            /// <summary>
            /// An item has been skipped because of resume
            /// </summary>
            ItemSkipped
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationToken"/> class.
        /// </summary>
        public SynchronizationToken() : this(null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationToken"/> class.
        /// </summary>
        /// <param name="cancelationRequested">Function to call to check CancelationRequested</param>
        public SynchronizationToken(Func<bool> cancelationRequested) : this(cancelationRequested, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SynchronizationToken"/> class.
        /// </summary>
        /// <param name="cancelationRequested">Function to call to check CancelationRequested</param>
        /// <param name="reportProgress">Function to call for reporting progress</param>
        internal SynchronizationToken(Func<bool> cancelationRequested, Action<Progress, long> reportProgress = null)
        {
            if (reportProgress != null)
            {
                // An optional callback is attached alongside the no-op default, so raising the
                // event never sees null.
                this.OnReportProgress += reportProgress;
            }

            this.cancelationRequestedDelegate = cancelationRequested;

            // Delegate to CancelationRequested
            if (this.cancelationRequestedDelegate == null)
            {
                // Without an external check, cancellation depends only on the local flag set
                // through CancelationRequested.
                this.cancelationRequestedDelegate = () => { return this._cancelationRequested; };
            }

            this.BuildProgressAggregator = new BuildProgressAggregator();
        }

        /// <summary>
        /// Gets or sets a value indicating whether external services have requested cancelation.
        /// </summary>
        public virtual bool CancelationRequested
        {
            // Cancellation holds if either the external check or the local flag is true; setting
            // false cannot override a true external check.
            get { return this.cancelationRequestedDelegate() || this._cancelationRequested; }
            set { this._cancelationRequested = value; }
        }

        /// <summary>
        /// Event that is triggered when progress is reported
        /// </summary>
        internal event Action<Progress, long> OnReportProgress = delegate { };

        /// <summary>
        /// Report progress to the caller using the provided function
        /// </summary>
        /// <param name="step">Enum describing the type of progress being reported</param>
        /// <param name="count">Increment value for determining how much progress has been made for a progress step</param>
        internal virtual void ReportProgress(Progress step, long count)
        {
            // The aggregator is updated before subscribers are told, so handlers see the new
            // totals.
            this.BuildProgressAggregator.UpdateProgress(step, count);
            this.OnReportProgress(step, count);
        }
    }
}
