namespace ThreeDML
{
    using System;

    /// <summary>
    /// One step of a build as the progress shows it: a name, the items to process and the items done.
    /// </summary>
    internal class BuildProcess
    {
        public string Name { get; private set; }

        public long Total { get; set; }

        /// <summary>
        /// The relative time one item of this step takes, against the items of the other steps.
        /// </summary>
        public double Invariant { get; private set; }

        public long Done { get; set; }

        /// <summary>
        /// Items counted as done because an earlier run had done them.
        /// </summary>
        public long Skipped { get; set; }

        public DateTime StartTime { get; set; }

        public BuildProcess(string name, long total, double invariant = 1)
        {
            Name = name;
            Total = total;
            Invariant = invariant;
        }

        /// <summary>
        /// The weight of the step in the whole build: its items times their relative time.
        /// </summary>
        public double Weight
        {
            get { return Math.Max(Total, 1) * Invariant; }
        }

        /// <summary>
        /// The part of the step done, from 0 to 1.
        /// </summary>
        public double DoneRatio
        {
            get { return Total <= 0 ? 0 : Math.Min(1.0, (double)Done / Total); }
        }
    }
}
