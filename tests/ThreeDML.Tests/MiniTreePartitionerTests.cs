using System.Collections.Generic;
using System.Linq;
using ThreeDML.Pyramid;
using Xunit;

namespace ThreeDML.Tests
{
    public class MiniTreePartitionerTests
    {
        /// <summary>
        /// The node's box spans min to max on every axis, with its centre in the middle.
        /// </summary>
        private static Index Node(long id, long parentId, double min, double max)
        {
            double center = (min + max) / 2;
            return new Index { Id = id, ParentId = parentId, MinX = min, MinY = min, MinZ = min, MaxX = max, MaxY = max, MaxZ = max, CenterX = center, CenterY = center, CenterZ = center };
        }

        [Fact]
        public void SubtreesThatFitBecomePartitionsBeforeTheirRoot()
        {
            var root = Node(1, -1, 0, 100);
            var west = Node(2, 1, 0, 45);
            var east = Node(3, 1, 55, 100);
            var nodes = new List<Index> { root, west, east, Node(4, 2, 0, 20), Node(5, 2, 30, 45), Node(6, 3, 55, 65), Node(7, 3, 80, 100) };
            // A partition holds at most 3 nodes. Each child subtree of 3 fits, but the whole tree
            // of 7 does not.
            var partitioner = new MiniTreePartitioner(new IndexTreeMemoryReader(nodes), 3);

            var partitions = new List<(long Root, long[] Ids)>();
            foreach (var partition in partitioner.EnumeratePartitions(root))
            {
                partitions.Add((partition.Item1.Id, partition.Item2.Select(i => i.Id).OrderBy(i => i).ToArray()));
                foreach (var index in partition.Item2)
                {
                    // TreeId is set as each partition arrives, as a writer would; the root's
                    // partition then holds only the root.
                    index.TreeId = partition.Item1.Id;
                }
            }

            // Subtrees come before the root that holds them.
            Assert.Equal(new[] { 2L, 3L, 1L }, partitions.Select(p => p.Root));
            Assert.Equal(new long[] { 2, 4, 5 }, partitions[0].Ids);
            Assert.Equal(new long[] { 3, 6, 7 }, partitions[1].Ids);
            Assert.Equal(new long[] { 1 }, partitions[2].Ids);
            // A limit of 1 is rejected.
            Assert.Throws<System.ArgumentException>(() => new MiniTreePartitioner(new IndexTreeMemoryReader(nodes), 1));
        }
    }
}
