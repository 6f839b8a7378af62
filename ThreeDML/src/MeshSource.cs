namespace ThreeDML;

/// <summary>
/// Source of the index or mesh
/// </summary>
public enum MeshSource
{
    /// <summary>
    /// Unknown source
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Original ELMERIO source
    /// </summary>
    Original = 1,

    /// <summary>
    /// Merge algorithm
    /// </summary>
    Merged = 2,

    /// <summary>
    /// Minitree algorithm
    /// </summary>
    Minitree = 4,

    /// <summary>
    /// This could be parent and merged at once.
    /// If set and index/mesh is parent DB updater will leave verification to MergeProcess (it will precisely test that requested area in merge process is already generated).
    /// </summary>
    OriginalCanBeMerged = 8,
}
