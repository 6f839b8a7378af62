namespace ThreeDML.Db;

public interface IMeshAndIndexDbWriter
{
    SynchronizationToken SynchronizationToken { get; set; }

    bool TransactionPerMesh { get; set; }

    /// <summary>
    /// Stores a merged parent mesh and links the given child ids to it. Disconnected children are
    /// passed separately.
    /// </summary>
    int UploadDataAsParentMesh(IndexAndMesh indexAndMesh, IEnumerable<long> childIds, IEnumerable<long> disconnectedChildIds = null, int partitionSize = 100);

    /// <summary>
    /// Upload multiple meshes to base
    /// </summary>
    /// <param name="enumerator">List of Index and mesh</param>
    /// <param name="skipNullMeshes">Skip nodes with NULL mesh (all nodes merged into mergedindex will result in null mesh and fails - this is functionality)</param>
    /// <returns>Upload count</returns>
    long UploadData(IEnumerable<IndexAndMesh> enumerator, bool skipNullMeshes = false);

    /// <summary>
    /// Overwrites an existing index and its mesh.
    /// </summary>
    void UpdateIndexAndMesh(IndexAndMesh item);
}
