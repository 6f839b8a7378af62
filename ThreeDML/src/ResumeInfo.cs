namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Represents the state information from which one can resume a conversion from
    /// </summary>
    public class ResumeInfo
    {
        /// <summary>
        /// Gets or sets the resume state.
        /// </summary>
        /// <value>Resume state as a dictionary of PredictableItemUID mapped to it's lastID value</value>
        private Dictionary<string, long> ResumeState { get; set; }

        /// <summary>
        /// Gets the synchronization token.
        /// </summary>
        /// <value>Token used to report progress and check cancelation</value>
        public SynchronizationToken SynchronizationToken { get; private set; }

        /// <summary>
        /// Gets the resume info PredictableLayerUID
        /// </summary>
        public string PredictableLayerUID { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResumeInfo"/> class.
        /// </summary>
        public ResumeInfo()
        {
            this.ResumeState = new Dictionary<string, long>();
            this.SynchronizationToken = new SynchronizationToken();
            this.PredictableLayerUID = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResumeInfo"/> class.
        /// </summary>
        /// <param name="resumeState">Desired resume state as a mapping of <see cref="PredictableItemUID"/> to completed ID </param>
        /// <param name="predictableLayerUID">PredictableLayerUID for the resume info</param>
        /// <param name="syncToken">Synchronization token</param>
        public ResumeInfo(Dictionary<string, long> resumeState, string predictableLayerUID, SynchronizationToken syncToken = null)
        {
            // The dictionary is copied, so later changes to the caller's copy are not seen here.
            this.ResumeState = new Dictionary<string, long>(resumeState);
            this.SynchronizationToken = syncToken == null ? new SynchronizationToken() : syncToken;
            this.PredictableLayerUID = predictableLayerUID;
        }

        /// <summary>
        ///  Gets the max sequential ID that has been completed for the
        /// <see cref="Index"/> with PredictableItemUID="" for the resume data.
        /// </summary>
        /// <returns> An ID of -1 means that there is no completed sequential ID for ResumeData </returns>
        public long GetMaxSequentialId()
        {
            // Only keys without "_" count as plain sequential IDs; such keys must parse as longs
            // or this throws.
            var idList = (from kvp in this.ResumeState
                          where kvp.Key.IndexOf("_") == -1
                          select long.Parse(kvp.Key, CultureInfo.InvariantCulture))
                          .OrderBy(a => a)
                          .ToList();

            if (idList.Count == 0)
            {
                return -1;
            }

            return GetMaxSequentialId(idList);
        }

        /// <summary>
        /// Calculates the maximum sequential ID that has been completed for the
        /// <see cref="Index"/> with PredictableItemUID="" for the specified orderedIds.
        /// </summary>
        /// <param name="orderedIds">An ordered list of IDs</param>
        /// <returns>The maximum sequential ID</returns>
        internal static long GetMaxSequentialId(IList<long> orderedIds)
        {
            // The input must be sorted ascending and non-empty. The run must start at 0; otherwise
            // nothing counts as completed.
            if (orderedIds[0] != 0)
            {
                return -1;
            }

            for (int i = 1; i < orderedIds.Count; i++)
            {
                // This stops at the first gap. Example: {0,1,2,4} gives 2. A duplicate such as
                // {0,0,1} also counts as a gap and gives 0.
                if (orderedIds[i - 1] + 1 != orderedIds[i])
                {
                    return orderedIds[i - 1];
                }
            }

            return orderedIds.Last();
        }

        /// <summary>
        /// Gets the completed ID for the specified PredictableItemUID
        /// </summary>
        /// <param name="predictableItemUID">The predictableItemUID to retrieve the completed ID for</param>
        /// <returns>The completed ID or -1 if there is no entry for the predictableItemUID</returns>
        public long GetCompletedId(string predictableItemUID)
        {
            if (this.ResumeState.ContainsKey(predictableItemUID))
            {
                return this.ResumeState[predictableItemUID];
            } 
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Increment skipped count
        /// </summary>
        /// <param name="count">Number of items being reported as skipped before calling ReportProgress</param>
        public void ReportSkipped(int count)
        {
            // Skipped items go through the same progress path, so aggregate counts include them.
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemSkipped, count);
        }
    }
}
