/*
 * Serializes a tree of indexes into the native index-tree blob. Starting at Root, GetBuffer adds
 * nodes breadth-first, attaching each one under the native pointer returned for its parent. Nodes
 * found in NodeToTreeMap are not expanded; they are written as a reference to an already stored
 * tree id, which is how separately written partitions are linked in. Every node touched is
 * recorded in UsedNodes, and the native handle is released once the blob has been copied into a
 * managed array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeDML.Pyramid
{
    using log4net;
    using UIBase;

    internal class MiniTreeBufferBuilder
    {
        #region Private Fields

        private static ILog _logger = Logger.CreateLoggerForCurrentClass();
        /// <summary>
        /// Filled only by GetBuffer. It includes nodes that were emitted as tree-id references, not
        /// just data nodes.
        /// </summary>
        private List<Index> _usedNodes;

        #endregion Private Fields

        #region Private Properties

        private Index Root { get; set; }

        private IList<Index> Nodes { get; set; }

        /// <summary>
        /// Maps index nodes that already have their own stored tree to that tree's id.
        /// </summary>
        private IDictionary<Index, long> NodeToTreeMap { get; set; }

        #endregion Private Properties

        #region Public Properties

        public IEnumerable<Index> UsedNodes
        {
            get { return _usedNodes; }
        }

        #endregion Public Properties

        #region Public Constructors

        public MiniTreeBufferBuilder(Index root, IList<Index> nodes, IDictionary<Index, long> nodeToTreeMap)
        {
            Root = root;
            Nodes = nodes;
            NodeToTreeMap = nodeToTreeMap;
            _usedNodes = new List<Index>();
        }

        #endregion Public Constructors

        #region Public Methods

        public byte[] GetBuffer()
        {
            _logger.DebugFormat("Generating index tree from {0} nodes", Nodes.Count);
            var nodesToProcess = new Queue<Index>();
            nodesToProcess.Enqueue(Root);
            // Seeding Root.ParentId with a zero pointer lets the root be added like any other
            // node, with no parent in the native tree. Every later node is enqueued by its parent,
            // so its parent's pointer is already present when it is dequeued.
            var pointerByNodeId = new Dictionary<long, IntPtr> { { Root.ParentId, IntPtr.Zero } };

            using (var indexTree = NativeMethods.Terra3DMLIndexCreate())
            {
                _logger.DebugFormat("Starting main loop");

                while (nodesToProcess.Count > 0)
                {
                    var current = nodesToProcess.Dequeue();
                    pointerByNodeId[current.Id] = AddToTree(indexTree, pointerByNodeId[current.ParentId], current);
                    // A zero pointer means the node was a tree reference (or the native add
                    // returned zero), so its children are not walked.
                    if (pointerByNodeId[current.Id] != IntPtr.Zero)
                    {
                        // Rescans the whole node list for each dequeued node to find its children.
                        foreach (var node in Nodes.Where(i => i.ParentId == current.Id))
                        {
                            nodesToProcess.Enqueue(node);
                        }
                    }
                }

                return GetBuffer(indexTree);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Returns the native node pointer for data nodes and zero for reference nodes. Each
        /// per-axis extent is the larger absolute value of the min and max radius. For example,
        /// RadiusMinX -4 and RadiusMaxX 3 give 4. The values are narrowed to float for the native
        /// call.
        /// </summary>
        private IntPtr AddToTree(Terra3DMLIndexSafeHandle indexTree, IntPtr parentPtr, Index index)
        {
            _usedNodes.Add(index);
            if (NodeToTreeMap.ContainsKey(index))
            {
                NativeMethods.Terra3DMLIndexAddTids(indexTree, parentPtr, new long[] { NodeToTreeMap[index] }, 1);
                return IntPtr.Zero;
            }
            return NativeMethods.Terra3DMLIndexAddData(indexTree,
                parentPtr,
                index.MeshId,
                index.CenterX, index.CenterY, index.CenterZ, (float)index.Radius,
                (float)Math.Max(Math.Abs(index.RadiusMaxX), Math.Abs(index.RadiusMinX)),
                (float)Math.Max(Math.Abs(index.RadiusMaxY), Math.Abs(index.RadiusMinY)),
                (float)Math.Max(Math.Abs(index.RadiusMaxZ), Math.Abs(index.RadiusMinZ)),
                (float)index.MinRange);
        }

        /// <summary>
        /// Asks for the blob size first. Zero yields an empty array without a write call. Otherwise
        /// the array is trimmed to the byte count the write actually reports.
        /// </summary>
        private static byte[] GetBuffer(Terra3DMLIndexSafeHandle indexTree)
        {
            var size = NativeMethods.Terra3DMLIndexGetBlobSize(indexTree);
            if (size == 0)
            {
                return new byte[] { };
            }
            var bufferTemp = new byte[size];
            var resultSize = NativeMethods.Terra3DMLIndexWriteBlobData(indexTree, bufferTemp);
            Array.Resize(ref bufferTemp, (Int32)resultSize);
            return bufferTemp;
        }

        #endregion Private Methods
    }
}
