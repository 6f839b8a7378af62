namespace ThreeDML.Db;

/// <summary>
/// Mini-tree storage. WriteTree returns the id of the stored tree.
/// </summary>
public interface IMiniTreeDbWriter
{
    /// <summary>
    /// Cleans the trees.
    /// </summary>
    void CleanTrees();

    /// <summary>
    /// Create tree.
    /// </summary>
    /// <param name="treeData">The serialized tree datas.</param>
    /// <param name="rootNodeId">The root node ID to connect to.</param>
    /// <param name="childIds">The child IDs to assign to root node.</param>
    long WriteTree(byte[] treeData, long rootNodeId, IList<long> childIds, int partitionSize = 1000);
}
