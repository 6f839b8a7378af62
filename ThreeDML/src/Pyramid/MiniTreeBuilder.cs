/*
 * Builds the stored mini-tree hierarchy over all index roots and returns the id of the top tree,
 * or -1 when there are no roots or the build is cancelled. Each root is split by
 * MiniTreePartitioner, and each partition is serialized by MiniTreeBufferBuilder and written
 * through the mini-tree writer. Partitions already written appear in later partitions only as
 * tree-id references, tracked in a map from partition root to tree id. Finally a global root is
 * uploaded above all roots and written as one more tree referencing each root's tree.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using UIBase;

namespace ThreeDML.Pyramid
{
    internal class MiniTreeBuilder
    {
        #region Private Fields

        private static ILog _logger = Logger.CreateLoggerForCurrentClass();

        #endregion Private Fields

        #region Private Properties

        private SynchronizationToken SynchronizationToken { get; set; }

        #endregion Private Properties

        #region Private Properties

        private IMeshAndIndexDbReader IndexTreeReader { get; set; }

        private IMeshAndIndexDbWriter IndexTreeWriter { get; set; }

        private IMiniTreeDbWriter IndexMiniTreeWriter { get; set; }

        /// <summary>
        /// Read from configuration in the constructor. It is passed to the partitioner, not to
        /// WriteTree, which uses a fixed 1000.
        /// </summary>
        public int MiniTreePartitionSize { get; set; }

        #endregion Private Properties

        #region Public Constructors

        public MiniTreeBuilder(IMeshAndIndexDbReader indexTreeReader, IMeshAndIndexDbWriter indexTreeWriter,
            IMiniTreeDbWriter indexMiniTreeWriter, SynchronizationToken syncToken = null)
        {
            SynchronizationToken = syncToken ?? new SynchronizationToken();
            IndexTreeReader = indexTreeReader;
            IndexMiniTreeWriter = indexMiniTreeWriter;
            IndexTreeWriter = indexTreeWriter;
            MiniTreePartitionSize = Configuration3DML.Instance.MiniTree_PartitionSize;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// A single root whose Source is Minitree is returned as is, without clearing or
        /// rebuilding. Any other case first clears all stored trees, then rebuilds everything.
        /// </summary>
        public long BuildMiniTree()
        {
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
            var partitionRootToTreeIdMap = new Dictionary<Index, long>();
            var roots = IndexTreeReader.GetMiniTreeRoots();
            if (roots.Count == 0)
            {
                return -1;
            }
            foreach (var root in roots)
            {
                // Self-parented roots are switched to ParentId -2, but only on these in-memory
                // objects.
                if (root.Id == root.ParentId && root.ParentId != -2)
                {
                    root.ParentId = -2;
                }
            }
            if (roots.Count == 1 && roots[0].Source == MeshSource.Minitree)
            {
                return roots[0].TreeId;
            }
            IndexMiniTreeWriter.CleanTrees();
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);
            foreach (var partitionRoot in roots)
            {
                partitionRootToTreeIdMap[partitionRoot] = BuildMiniTree(partitionRoot);
                if (SynchronizationToken.CancelationRequested) return -1;
            }

            var globalRoot = Index.FromIndexes(roots);
            globalRoot.Source = MeshSource.Minitree;
            globalRoot.ParentId = -2;

            // The global root is uploaded with an empty Mesh as parent of all root ids.
            IndexTreeWriter.UploadDataAsParentMesh(new IndexAndMesh { Index = globalRoot, Mesh = new Mesh() }, roots.Select(i => i.Id), null, 100);
            // The roots must point at the global root before WriteMiniTreeToDb, because
            // MiniTreeBufferBuilder finds children by ParentId. Since every root is in
            // partitionRootToTreeIdMap, each root is emitted as a reference to its own tree.
            roots.ForEach(r => r.ParentId = globalRoot.Id);

            return WriteMiniTreeToDb(globalRoot, roots, partitionRootToTreeIdMap).Item1;
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Returns the tree id stored for root. This requires the partitioner to yield a partition
        /// rooted at root; otherwise the final lookup throws. On cancel it returns -1.
        /// </summary>
        internal virtual long BuildMiniTree(Index root)
        {
            var nodes = new Dictionary<Index, long>();
            var partitioner = new MiniTreePartitioner(IndexTreeReader, MiniTreePartitionSize);
            SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, partitioner.GetIndexCount(root, null));
            foreach (var partition in partitioner.EnumeratePartitions(root))
            {
                if (SynchronizationToken.CancelationRequested) return -1;
                var partitionNodes = partition.Item2;
                var partitionRoot = partition.Item1;
                // The node set for a partition is its own nodes plus earlier partition roots whose
                // parent is in this partition and which are not in it themselves. Those earlier
                // roots are then written as tree references. A sub-partition is linked only if it
                // was enumerated before the partition that contains its parent.
                var allPossibleNodes = partitionNodes.Concat(nodes.Keys.Where(i => partitionNodes.FirstOrDefault(n => n.Id == i.ParentId) != null && partitionNodes.FirstOrDefault(n => n.Id == i.Id) == null)).ToList();
                var result = WriteMiniTreeToDb(partitionRoot, allPossibleNodes, nodes);
                nodes[partitionRoot] = result.Item1;
                // Progress advances by the number of nodes the buffer builder touched, reference
                // nodes included.
                SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, result.Item2);
            }
            return nodes[root];
        }

        /// <summary>
        /// Returns the written tree id and the count of nodes put into the buffer. The ids of those
        /// nodes are passed to WriteTree along with the partition root's id.
        /// </summary>
        internal virtual Tuple<long, int> WriteMiniTreeToDb(Index partitionRoot, IList<Index> allPossibleNodes, Dictionary<Index, long> nodeToTreeMap)
        {
            var bufferBuilder = new MiniTreeBufferBuilder(partitionRoot, allPossibleNodes, nodeToTreeMap);
            var buffer = bufferBuilder.GetBuffer();
            return new Tuple<long, int>(IndexMiniTreeWriter.WriteTree(buffer, partitionRoot.Id, bufferBuilder.UsedNodes.Select(i => i.Id).ToList(), partitionSize: 1000), bufferBuilder.UsedNodes.Count());
        }

        #endregion Internal Methods
    }
}
