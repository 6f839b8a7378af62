namespace ThreeDML;

/// <summary>
/// Interface describing State of the long process
/// </summary>
public interface IBuildProgressStatus
{
    /// <summary>
    /// Gets number of elements processed in current process
    /// </summary>
    long CurrentProcessDone { get; }

    /// <summary>
    /// Gets the index of current process (between 1 and TotalProcesses)
    /// </summary>
    int CurrentProcessIndex { get; }

    /// <summary>
    /// Gets the name of the current process
    /// </summary>
    string CurrentProcessName { get; }

    /// <summary>
    /// Gets number of elements to process in current process
    /// </summary>
    long CurrentProcessTotal { get; }

    /// <summary>
    /// Gets the estimated total build time
    /// </summary>
    TimeSpan GetEstimatedTimeLeft();

    /// <summary>
    /// Returns the estimated time left for the current process only.
    /// </summary>
    TimeSpan GetCurrentProcessEstimatedTimeLeft();

    /// <summary>
    /// Gets number of elements to process in every process - its normalized 0..1, starting with count of processes and done elements in finished processes
    /// </summary>
    double TotalItemsNormalized { get; }

    /// <summary>
    /// Gets number of elements processed in every process - its normalized 0..1, starting with count of processes and done elements in finished processes
    /// </summary>
    double TotalItemsDoneNormalized { get; }

    /// <summary>
    /// Gets number of all processes
    /// </summary>
    int TotalProcesses { get; }

    /// <summary>
    /// Gets the start time
    /// </summary>
    DateTime StartTime { get; }

    /// <summary>
    /// Gets the start time of current process
    /// </summary>
    DateTime CurrentProcessStartTime { get; }
}
