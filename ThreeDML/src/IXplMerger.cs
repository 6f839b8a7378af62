using ThreeDML.Pyramid;

namespace ThreeDML;

/// <summary>
/// Xpl merger interface
/// </summary>
public interface IXplMerger : IDisposable
{
    /// <summary>
    /// called once after IXplMerger.Init and then Merge multiple times with different meshes, each sequence ends with null input
    /// </summary>
    /// <param name="meshes">Parsed Xpls to be merged</param>
    /// <param name="resolution">Represent current requested resolution</param>
    /// <param name="node"></param>
    /// <returns>Result mesh</returns>
    IndexAndMesh Merge(IList<IndexAndMesh> meshes, double resolution, QuadTreeNode node);
}
