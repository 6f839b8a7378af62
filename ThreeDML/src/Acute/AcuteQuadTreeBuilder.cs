using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using log4net;
using ThreeDML.Pyramid;
using ThreeDML.Db;
using ThreeDML.Properties;
using UIBase;
using LoggerVisualizer = UIBase.LoggerVisualizerExtentions;

namespace ThreeDML.Acute
{
    /// <summary>
    /// Builds parent meshes bottom-up over a quadtree. It runs twice over the same partition: first
    /// counting only, to size the progress bar, then for real.
    /// </summary>
    internal class AcuteQuadTreeBuilder
    {
        private static ILog _logger = Logger.CreateLoggerForCurrentClass();

        private MeshAndIndexDbReader IndexReader { get; set; }

        private IMeshAndIndexDbWriter IndexWriter { get; set; }

        private IXplMerger XplMerger { get; set; }

        private SynchronizationToken SynchronizationToken { get; set; }

        private double StartMergeResolution { get; set; }

        /// <summary>
        /// Key: Index.Id, Value: List of indexes which parent id is key.
        /// E.g:
        /// Key: 1 Value: [2, 3, 4]  > This means that indexes with parent id = 1 are: 2, 3, 4.
        /// </summary>
        private Dictionary<long, List<Index>> IndexesToMergeByParentId { get; set; }

        /// <summary>
        /// Only useful in CountOnly mode.
        /// </summary>
        private long MergedCount { get; set; }

        private bool CountOnly { get; set; }

        private bool _Is3DMLSource;

        public AcuteQuadTreeBuilder(MeshAndIndexDbReader indexReader, IMeshAndIndexDbWriter indexWriter, IXplMerger xplMerger, bool is3DMLSource,
            SynchronizationToken synchronizationToken = null)
        {
            this.IndexReader = indexReader;
            this.IndexWriter = indexWriter;
            this.XplMerger = xplMerger;
            this.SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
            this._Is3DMLSource = is3DMLSource;
        }

        /// <summary>
        /// Build a hierarchal mesh reducing the LOD progresively.
        /// </summary>
        /// <param name="world">World to build the hierarchal level for.</param>
        /// <param name="worldResoltionPower">World resolution</param>
        /// <param name="startMergeResolutionPower">LOD to start from.</param>
        /// <param name="startId">Starting index id.</param>
        /// <param name="endId">Ending index id.</param>
        public void Execute(QuadTreeNode world, int worldResoltionPower, int startMergeResolutionPower, long startId, long endId)
        {
            // A power of two, e.g. power 3 gives 8. Meshes are only merged once the halving
            // resolution falls to or below this value.
            this.StartMergeResolution = Math.Pow(2, startMergeResolutionPower);
            double worldResolution = Math.Pow(2, worldResoltionPower);

            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);

            List<Index> partitionIndexes = (from i in this.IndexReader.GetIndexBySource(MeshSource.OriginalCanBeMerged)
                                                                                          .Concat(this.IndexReader.GetIndexBySource(MeshSource.Merged))
                                            where i.Id >= startId && i.Id <= endId
                                            select i).ToList();

            /* Fix ParentId's. */
            Dictionary<long, long> id2ParentId = partitionIndexes.ToDictionary(i => i.Id, i => i.ParentId);

            /* Get direct children to merge. */
            this.IndexesToMergeByParentId = this.BuildDictionaryByParentId(partitionIndexes);

            /* Get bottom indexes. */
            List<Index> bottomLevelIndexPartition = (from i in partitionIndexes where !id2ParentId.ContainsKey(i.ParentId) select i).ToList();
            // Steps one level below the bottom indexes. These are the entries whose parent is
            // outside the id range, so the walk starts from their children in
            // IndexesToMergeByParentId.
            bottomLevelIndexPartition = this.GetDirectChildren(bottomLevelIndexPartition);

            /* Simulate merge until we reach the step specified by totalNodes. */
            this.CountOnly = true;
            // Counting pass. It rewrites ParentId values and the dictionary in memory, and assigns
            // negative ids, so both are rebuilt before the real pass.
            this.MergeRecursive(world, worldResolution, bottomLevelIndexPartition);

            /* Report twice processed size to show the name of the second step. */
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);

            /* Build merge structure, this time for real (upload merged meshes to BBDD). */
            /* Restore original indexes. */
            partitionIndexes.ForEach(i => i.ParentId = id2ParentId[i.Id]);

            /* Get direct children to merge. */
            this.IndexesToMergeByParentId = this.BuildDictionaryByParentId(partitionIndexes);
            // The real pass reuses bottomLevelIndexPartition. Only ParentId values were restored
            // on those objects, so their ids must still be the original ones.
            this.CountOnly = false;
            // MergedCount from the counting pass becomes the total for the progress of the real
            // pass.
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, this.MergedCount);
            this.MergeRecursive(world, worldResolution, bottomLevelIndexPartition);
        }

        /// <summary>
        /// Set ids in dictionary in order to track sourceMeshes id to merge the full process.
        /// </summary>
        /// <returns></returns>
        /// <param name="indexesForMerge"></param>
        private Dictionary<long, List<Index>> BuildDictionaryByParentId(IList<Index> indexesForMerge)
        {
            // Groups indexes by ParentId. Groups keyed by ids outside the partition stay in the
            // dictionary.
            Dictionary<long, List<Index>> meshToMergeByParentId = indexesForMerge.GroupBy(i => i.ParentId).ToDictionary(g => g.Key, g => g.ToList());

            /* Add indexes without children to dictionary. Indexes without parent won't be added with previous query. 
             * Needed if other partitions are being used to merge. */
            foreach (Index index in indexesForMerge)
            {
                // Gives every index an entry, possibly empty. Without it, GetDirectChildren would
                // throw KeyNotFoundException on leaves.
                if (!meshToMergeByParentId.ContainsKey(index.Id))
                {
                    meshToMergeByParentId[index.Id] = new List<Index>();
                }
            }

            return meshToMergeByParentId;
        }

        /// <summary>
        /// Build a hierarchal mesh reducing the LOD progresively.
        /// </summary>
        /// <param name="quadNode">Area.</param>
        /// <param name="resolution">Resolution to build the hierarchal level for.</param>
        /// <param name="indexes">Indexes inside the area.</param>
        private void MergeRecursive(QuadTreeNode quadNode, double resolution, IList<Index> indexes)
        {
            /* Base case, children are empty because there aren't more meshes to merge :P. */
            if (indexes.Count == 0 || this.SynchronizationToken.CancelationRequested)
            {
                // An empty list ends the recursion. Cancellation also stops it, which leaves later
                // cells unmerged.
                return;
            }

            const double MARGIN = 0.11;
            // Grows the node by a fraction of its size on every side. For ELMERIO sources it is 0.1%,
            // otherwise 11%. For example, a 100-unit-wide node grows to 122 units when the margin
            // is 11%. Because the node is widened before partitioning, the margin compounds at
            // each recursion level.
            double MARGIN2 = _Is3DMLSource ? 0.001 : MARGIN;
            // Se amplía el tamaño del quadnode, para paliar los indices que estén al borde del quadnode.
            quadNode = new QuadTreeNode(
                quadNode.MinX - ((quadNode.MaxX - quadNode.MinX) * MARGIN2),
                quadNode.MinY - ((quadNode.MaxY - quadNode.MinY) * MARGIN2),
                quadNode.MinZ - ((quadNode.MaxZ - quadNode.MinZ) * MARGIN2),
                quadNode.MaxX + ((quadNode.MaxX - quadNode.MinX) * MARGIN2),
                quadNode.MaxY + ((quadNode.MaxY - quadNode.MinY) * MARGIN2),
                quadNode.MaxZ + ((quadNode.MaxZ - quadNode.MinZ) * MARGIN2)
                );

            // double.MaxValue and 3 are passed through as they stand. Every child cell is recursed
            // into, even when its list is empty.
            foreach (var partition in quadNode.PartitionIndexesToChildNodes(indexes, double.MaxValue, 3))

            {
                var partitionIndexes = partition.ToList();

                /* Only generate mesh each some LODs configured. */
                if (resolution <= this.StartMergeResolution)
                {
                    /* Get meshes or groups of meshes to merge. */
                    var indexTypes = partitionIndexes.ToLookup(i => i.Source);
                    // Only OriginalCanBeMerged meshes are merged again. Merged ones are carried
                    // forward unchanged.
                    var indexesToMerge = indexTypes[MeshSource.OriginalCanBeMerged].ToList();
                    partitionIndexes = indexTypes[MeshSource.Merged].ToList();
                    // MergeAndReplace returns the new parent indexes, or the single input
                    // unchanged.
                    partitionIndexes = partitionIndexes.Concat(this.MergeAndReplace(indexesToMerge, partition.Key, resolution)).ToList();
                    // En lugar de continuar con la mesh mergeada, cojo sus hijos e hijos de sus hijos para que se apliquen
                    // más niveles de optimización y añadan o eliminan posibles polígonos.
                    partitionIndexes = this.GetDirectChildren(partitionIndexes);
                }

                // Each level halves the resolution, e.g. 64, then 32, then 16.
                this.MergeRecursive(partition.Key, resolution / 2, partitionIndexes);
            }
        }

        /// <summary>
        /// Get direct children for specified indexes.
        /// </summary>
        /// <param name="partitionIndexes"></param>
        /// <returns></returns>
        private List<Index> GetDirectChildren(IList<Index> partitionIndexes)
        {
            // Throws if an id has no dictionary entry. BuildDictionaryByParentId and
            // UpdateMemorySnapshot keep an entry for every live id.
            return partitionIndexes.SelectMany(i => this.IndexesToMergeByParentId[i.Id]).ToList();
        }

        /// <summary>
        /// Merge specified operable indexes grouping by normal parent mesh.
        /// </summary>
        /// <param name="indexes"></param>
        /// <param name="node"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        private IList<Index> MergeAndReplace(IList<Index> indexes, QuadTreeNode node, double resolution)
        {
            _logger.Debug("Merging: " + String.Join(",", indexes.Select(i => i.Id.ToString())));

            // A lone mesh is returned as-is, with no merge and no progress report. The counting
            // and real passes therefore skip the same cases.
            if (indexes.Count == 1)
            {
                _logger.Debug("Not merged, only one item");
                return indexes; // Only one item does not make sense to merge.
            }

            // One merged parent per group of siblings that share a ParentId.
            return indexes.GroupBy(i => i.ParentId).Select(g => MergeAndReplaceImpl(g.ToList(), node, resolution).Index).ToList();
        }

        /// <summary>
        /// Merge meshes, update gdal indexes, delete from DB and save mesh descriptors (resume state).
        /// </summary>
        /// <param name="indexes"></param>
        /// <param name="node"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        private IndexAndMesh MergeAndReplaceImpl(IList<Index> indexes, QuadTreeNode node, double resolution)
        {
            // Read the children before UpdateMemorySnapshot relinks them to the merged id.
            var merged = this.MergeImpl(indexes, resolution, node);
            var directChildren = this.GetDirectChildren(indexes);

            if (!this.CountOnly)
            {
                // Uploads the merged mesh as the parent of the children, replacing the merged
                // indexes. 100 is passed as given.
                IList<Index> parentIndexes = this.IndexReader.GetDirectChildren(indexes);
                this.IndexWriter.UploadDataAsParentMesh(merged, parentIndexes.Select(i => i.Id), indexes.Select(i => i.Id), 100);
            }
            else
            {
                /* This is to ensure that each merged id is uniq, and the oldest one is generated with the lowest id. */
                merged.Index.Id = (indexes[0].Id + 10) * -1;
            }

            _logger.Debug("Merged to " + merged.Index.Id);
            // Must run after the id is final, because the dictionary is keyed by merged.Index.Id.
            this.UpdateMemorySnapshot(merged, indexes, directChildren);

            this.MergedCount++;
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);

            return merged;
        }

        /// <summary>
        /// Update cache to track ParentId assingment.
        /// </summary>
        /// <param name="merged"></param>
        /// <param name="indexes"></param>
        /// <param name="directChildren"></param>
        private void UpdateMemorySnapshot(IndexAndMesh merged, IList<Index> indexes, List<Index> directChildren)
        {
            /* Link new merged mesh descriptor index with direct children. */
            this.IndexesToMergeByParentId[merged.Index.Id] = directChildren;

            /* Re Link direct children with the new mesh merged. */
            directChildren.ForEach(i => i.ParentId = merged.Index.Id);

            /* Drop all obsolete indexes. */
            indexes.ForEach(i => this.IndexesToMergeByParentId.Remove(i.Id));

            /* Add new parentId with the merged id. */
            this.IndexesToMergeByParentId[merged.Index.ParentId].Add(merged.Index);
        }

        /// <summary>
        /// Merge meshes (actual mesh merge, no deletes or updates).
        /// </summary>
        /// <param name="indexes"></param>
        /// <param name="resolution"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        private IndexAndMesh MergeImpl(IList<Index> indexes, double resolution, QuadTreeNode node)
        {
            IndexAndMesh merged = null;
            if (!this.CountOnly)
            {
                try
                {
                    // 1000 is passed to GetMeshes as given. On failure the merge is logged and
                    // replaced by a virtual mesh, so the build keeps going.
                    merged = this.XplMerger.Merge(this.IndexReader.GetMeshes(indexes, 1000).ToList(), resolution, node);
                }
                catch (Exception ex)
                {
                    LoggerVisualizer.WarnSL(_logger, String.Format(CultureInfo.CurrentCulture, Strings.QuadTreeBuilder_MergeFailed, String.Join(",", indexes.Select(iam => iam.Id)), resolution), ex);
                }
            }

            if (merged == null || merged.Mesh.Data == null)
            {
                // In the counting pass there is never real mesh data, so every merge becomes a
                // virtual mesh.
                merged = GetVirtualMesh(indexes[0].Projection, resolution);
            }

            // The merged mesh takes the place of the first index's parent slot. Grouping by
            // ParentId guarantees every index in the group shares it.
            merged.Index.ParentId = indexes[0].ParentId;

            /* Generate predictable unique id */
            merged.Index.PredictableItemUID = ThreeDML.XplMerger.GetPredictableUIDForMerge(indexes, resolution);

            /* Get max area. */
            foreach (Index i in indexes)
            {
                // The virtual mesh starts with inverted bounds (Min=MaxValue, Max=MinValue), so
                // the first index sets them.
                merged.Index.MinX = Math.Min(merged.Index.MinX, i.MinX);
                merged.Index.MinY = Math.Min(merged.Index.MinY, i.MinY);
                merged.Index.MinZ = Math.Min(merged.Index.MinZ, i.MinZ);
                merged.Index.MaxX = Math.Max(merged.Index.MaxX, i.MaxX);
                merged.Index.MaxY = Math.Max(merged.Index.MaxY, i.MaxY);
                merged.Index.MaxZ = Math.Max(merged.Index.MaxZ, i.MaxZ);
            }

            // Without data there is no geometric centre, so the centre of the bounding box is
            // used.
            if (merged.Mesh.Data == null)
            {
                merged.Index.CenterX = merged.Index.MinX + (merged.Index.MaxX - merged.Index.MinX) / 2;
                merged.Index.CenterY = merged.Index.MinY + (merged.Index.MaxY - merged.Index.MinY) / 2;
                merged.Index.CenterZ = merged.Index.MinZ + (merged.Index.MaxZ - merged.Index.MinZ) / 2;
            }

            return merged;
        }

        // Nodes needs to be virtual to not alter tileset natural covering.
        private static IndexAndMesh GetVirtualMesh(Projection projection, double resolution)
        {
            // Inverted bounds mean the first Min/Max comparison always replaces them.
            return new IndexAndMesh() { Index = new Index() { MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue, MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue, Projection = projection, Source = MeshSource.Merged }, Mesh = new Mesh() };
        }
    }
}
