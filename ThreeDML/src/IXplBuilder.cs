using UIBase;

namespace ThreeDML;

/// <summary>
/// Xpl builder interface
/// </summary>
public interface IXplBuilder : IDisposable
{
    /// <summary>
    /// called once after IXplMerger.Init
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="targetProjection"></param>
    /// <returns></returns>
    IList<IndexAndMesh> Convert2XPL(Index index, Projection targetProjection = null);
    /// <summary>
    /// Tells callers whether the builder can recompute resolution.
    /// </summary>
    bool CanRecalculateResolution { get; }
    /// <summary>
    /// Resets builder state between runs.
    /// </summary>
    void InitState();
}
