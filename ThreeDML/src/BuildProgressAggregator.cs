namespace ThreeDML
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Follows a build through its registered steps: each ProcessStarted moves to the next step, items
    /// processed or skipped add to it. The steps' weights make the whole build's progress and time left.
    /// </summary>
    internal class BuildProgressAggregator : IBuildProgressStatus
    {
        private readonly object _lock = new object();
        private readonly List<BuildProcess> _processes = new List<BuildProcess>();
        private int _current = -1;

        public BuildProgressAggregator()
        {
            StartTime = DateTime.Now;
        }

        public void RegisterProcess(BuildProcess process)
        {
            lock (_lock)
            {
                _processes.Add(process);
            }
        }

        /// <summary>
        /// ProcessStarted finishes the current step and starts the next (a non-zero count replaces its
        /// total; past the registered steps an unnamed one is added); ItemProcessed and ItemSkipped add
        /// the count to the current step.
        /// </summary>
        public void UpdateProgress(SynchronizationToken.Progress step, long count)
        {
            lock (_lock)
            {
                if (step == SynchronizationToken.Progress.ProcessStarted)
                {
                    if (_current >= 0)
                    {
                        _processes[_current].Done = Math.Max(_processes[_current].Done, _processes[_current].Total);
                    }
                    _current++;
                    if (_current == _processes.Count)
                    {
                        _processes.Add(new BuildProcess(string.Empty, count));
                    }
                    if (count != 0)
                    {
                        _processes[_current].Total = count;
                    }
                    _processes[_current].StartTime = DateTime.Now;
                    return;
                }

                var current = Current;
                if (current == null)
                {
                    return;
                }
                current.Done += count;
                if (step == SynchronizationToken.Progress.ItemSkipped)
                {
                    current.Skipped += count;
                }
            }
        }

        private BuildProcess Current
        {
            get { return _current >= 0 && _current < _processes.Count ? _processes[_current] : null; }
        }

        public long CurrentProcessDone
        {
            get { lock (_lock) { return Current?.Done ?? 0; } }
        }

        public int CurrentProcessIndex
        {
            get { lock (_lock) { return _current + 1; } }
        }

        public string CurrentProcessName
        {
            get { lock (_lock) { return Current?.Name ?? string.Empty; } }
        }

        public long CurrentProcessTotal
        {
            get { lock (_lock) { return Current?.Total ?? 0; } }
        }

        public int TotalProcesses
        {
            get { lock (_lock) { return _processes.Count; } }
        }

        public DateTime StartTime { get; private set; }

        public DateTime CurrentProcessStartTime
        {
            get { lock (_lock) { return Current?.StartTime ?? StartTime; } }
        }

        /// <summary>
        /// The whole build: 1 once any step is registered.
        /// </summary>
        public double TotalItemsNormalized
        {
            get { lock (_lock) { return _processes.Count == 0 ? 0 : 1; } }
        }

        /// <summary>
        /// The part of the whole build done: finished steps count whole, the current one by its items
        /// done, each by its weight.
        /// </summary>
        public double TotalItemsDoneNormalized
        {
            get
            {
                lock (_lock)
                {
                    double total = _processes.Sum(p => p.Weight);
                    if (total <= 0)
                    {
                        return 0;
                    }
                    double done = _processes.Take(Math.Max(_current, 0)).Sum(p => p.Weight);
                    if (Current != null)
                    {
                        done += Current.Weight * Current.DoneRatio;
                    }
                    return done / total;
                }
            }
        }

        /// <summary>
        /// The time the build has taken, stretched over the part of it not done yet.
        /// </summary>
        public TimeSpan GetEstimatedTimeLeft()
        {
            double done = TotalItemsDoneNormalized;
            if (done <= 0)
            {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromTicks((long)((DateTime.Now - StartTime).Ticks * (1 - done) / done));
        }

        /// <summary>
        /// The time the current step has taken per item it processed (skipped items took none), times
        /// the items left.
        /// </summary>
        public TimeSpan GetCurrentProcessEstimatedTimeLeft()
        {
            lock (_lock)
            {
                var current = Current;
                long processed = current == null ? 0 : current.Done - current.Skipped;
                if (processed <= 0)
                {
                    return TimeSpan.Zero;
                }
                long left = Math.Max(current.Total - current.Done, 0);
                return TimeSpan.FromTicks((DateTime.Now - current.StartTime).Ticks / processed * left);
            }
        }
    }
}
