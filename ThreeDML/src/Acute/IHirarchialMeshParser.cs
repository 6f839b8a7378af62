/*
 * Declares a parser that, after Init with a source path, enumerates the indexes of a hierarchical
 * mesh tree and reports node and tile counts, projection, bounding box, root tile indexes and
 * resume state.
 */
using UIBase;

namespace ThreeDML.Acute;

/// <summary>
/// Parser enumerating indexes of a hierarchical mesh source
/// </summary>
public interface IHirarchialMeshParser : IEnumerable<Index>
{
    ResumeInfo ResumeInfo { get; set; }

    int BuildAlgorithm { get; set; }

    bool ReadMinRange { get; set; }

    void Init(string path, Projection projection = null, IXplBuilderFeatureClassificator featureClassificator = null, long startNodeId = 0);

    long GetNodesCount();

    long GetTilesCount();

    Projection GetProjection();

    IEnumerable<Index> GetTileNodes();

    double[] GetBBox();

    double MaxBestResolution { get; set; }
}
