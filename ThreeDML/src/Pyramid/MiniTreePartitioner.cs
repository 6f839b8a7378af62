/*
 * Splits the index tree under a root into partitions whose index count fits a size limit, in two
 * stages. First it finds coarse roots against the database reader, using the configured memory
 * partition size. It loads the unassigned indexes below each coarse root into an
 * IndexTreeMemoryReader and splits that in-memory tree again, down to PartitionSize. Each split is
 * a breadth-first walk that keeps a node whole once its count fits and otherwise queues its direct
 * children; results are produced lazily, so database reads happen as the caller enumerates.
 */
using ThreeDML.Db;

namespace ThreeDML.Pyramid
{
    internal class MiniTreePartitioner
    {
        private IMeshAndIndexDbReader IndexReader { get; set; }
        private IMeshAndIndexDbReader OriginalIndexReader { get; set; }
        public int PartitionSize { get; private set; }

        /// <summary>
        /// Counts keyed by node, filled only for lookups that go through IndexReader; counts from
        /// in-memory readers are never stored here.
        /// </summary>
        private Dictionary<Index, long> _indexCountCache = new Dictionary<Index, long>();

        public MiniTreePartitioner(IMeshAndIndexDbReader indexReader, int partitionSize)
        {
            if (partitionSize < 2)
            {
                throw new ArgumentException("Size less then 3 is not supported");
            }
            OriginalIndexReader = indexReader;
            IndexReader = indexReader;
            PartitionSize = partitionSize;
        }

        public IEnumerable<Tuple<Index, IList<Index>>> EnumeratePartitions(Index topRoot)
        {
            foreach (var mergingNode in EnumeratePartitioningRoots(topRoot, IndexReader, Configuration3DML.Instance.MiniTree_MemoryPartitionSize))
            {
                var indexes = IndexReader.GetIndexesUnassignedToMiniTree(mergingNode);
                var reader = new IndexTreeMemoryReader(indexes);

                foreach (var partition in EnumeratePartitioningRoots(mergingNode, reader, PartitionSize))
                {
                    // Each fine partition is paired with the unassigned indexes that the in-memory
                    // reader holds under it.
                    yield return new Tuple<Index, IList<Index>>(partition, reader.GetIndexesUnassignedToMiniTree(partition));
                }
            }
        }

        public long GetIndexCount(Index root, IMeshAndIndexDbReader reader = null)
        {
            // A reader other than IndexReader is asked directly every time, so counts from one
            // in-memory tree cannot be returned for another through the cache.
            if (reader != null && reader != IndexReader)
            {
                return reader.GetIndexCount(root.ToBox3D());
            }
            if (!_indexCountCache.ContainsKey(root))
            {
                reader = reader ?? IndexReader;
                _indexCountCache[root] = reader.GetIndexCount(root.ToBox3D());
            }
            return _indexCountCache[root];
        }

        private IEnumerable<Index> EnumeratePartitioningRoots(Index root, IMeshAndIndexDbReader reader, int partitionSize)
        {
            var unpartitionedNodes = new List<Index> { root };
            var workQueue = new Queue<Index>();

            workQueue.Enqueue(root);

            while (workQueue.Count != 0)
            {
                var workNode = workQueue.Dequeue();

                if (GetIndexCount(workNode, reader) <= partitionSize)
                {
                    yield return workNode;
                    // Only nodes that fit are removed from the list; nodes that were split stay in
                    // it, and the children of a fitting node are never examined.
                    unpartitionedNodes.Remove(workNode);
                }
                else
                {
                    var childs = reader.GetDirectChildren(workNode);
                    unpartitionedNodes.AddRange(childs);
                    foreach (var child in childs)
                    {
                        workQueue.Enqueue(child);
                    }
                }
            }

            // The leftover nodes, including every node that was split, become a new in-memory
            // tree, and the walk restarts from root against it.
            if (unpartitionedNodes.Count > 0)
            {
                foreach (var result in EnumeratePartitioningRoots(root, new IndexTreeMemoryReader(unpartitionedNodes), partitionSize))
                {
                    yield return result;
                }
            }
        }
    }
}
