/*
 * Recomputes the bounding boxes of a subtree of stored indexes so that each parent encloses all of
 * its descendants. ReadSubTree walks the tree level by level through the reader and groups every
 * index under its ParentId. RecursiveFixDimensions then works bottom-up over that grouping, widens
 * each parent box to cover its children, makes the box symmetric around the parent's centre, and
 * writes it back through the writer. The shared synchronization token is polled between levels,
 * and a cancel during the read skips the fix pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeDML.Pyramid
{
    using ThreeDML.Db;

    /// <summary>
    /// Setting up boundary of each note dynamically, instead of fixed for all levels.
    /// </summary>
    internal class AdjustPyramidDimensions
    {
        #region Public Constructors

        /// <summary>
        /// When no token is passed, a fresh one is created, so the cancel checks below never
        /// dereference null.
        /// </summary>
        public AdjustPyramidDimensions(IMeshAndIndexDbReader indexReader, IMeshAndIndexDbWriter indexWriter, SynchronizationToken synchronizationToken = null)
        {
            IndexReader = indexReader;
            IndexWriter = indexWriter;
            SynchronizationToken = synchronizationToken ?? new SynchronizationToken();
        }

        #endregion Public Constructors

        #region Private Properties

        private IMeshAndIndexDbReader IndexReader { get; set; }

        private IMeshAndIndexDbWriter IndexWriter { get; set; }

        private SynchronizationToken SynchronizationToken { get; set; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// A cancel during the read returns before anything is written; otherwise every non-leaf
        /// index under root is rewritten.
        /// </summary>
        public void AdjustDimensions(Index root)
        {
            var tree = ReadSubTree(root);
            if (SynchronizationToken.CancelationRequested) return;
            {
                RecursiveFixDimensions(root, tree);
            }
        }

        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// The result is keyed by ParentId, so root itself lands under root.ParentId and each child
        /// lands under its parent's Id. RecursiveFixDimensions relies on that to look children up
        /// by Id. On cancel the loop stops early and returns only the levels read so far.
        /// </summary>
        internal Dictionary<long, List<Index>> ReadSubTree(Index root)
        {
            IList<Index> lastParents = new List<Index> { root };
            var childrenByParentId = new Dictionary<long, List<Index>>();

            while (lastParents.Count > 0)
            {
                foreach (var index in lastParents)
                {
                    // Indexes of one level can share a parent, so the list is created once and
                    // then appended to.
                    if (!childrenByParentId.ContainsKey(index.ParentId))
                    {
                        childrenByParentId[index.ParentId] = new List<Index>();
                    }
                    childrenByParentId[index.ParentId].Add(index);
                }
                // An empty result ends the loop; that is how the walk stops below the deepest
                // level.
                lastParents = IndexReader.GetDirectChildren(lastParents);

                if (SynchronizationToken.CancelationRequested) break;
            }
            return childrenByParentId;
        }

        /// <summary>
        /// Leaves have no entry, or an empty list, and are neither changed nor written.
        /// </summary>
        private void RecursiveFixDimensions(Index root, Dictionary<long, List<Index>> childrenByParentId)
        {
            if (!childrenByParentId.ContainsKey(root.Id))
                return;

            var children = childrenByParentId[root.Id];
            if (children.Count == 0) return;

            // Children are fixed before their parent (post-order), so the union below uses boxes
            // that already enclose the grandchildren.
            children.ForEach(child => RecursiveFixDimensions(child, childrenByParentId));

            foreach (var child in children)
            {
                root.MinX = Math.Min(root.MinX, child.MinX);
                root.MinY = Math.Min(root.MinY, child.MinY);
                root.MinZ = Math.Min(root.MinZ, child.MinZ);
                root.MaxX = Math.Max(root.MaxX, child.MaxX);
                root.MaxY = Math.Max(root.MaxY, child.MaxY);
                root.MaxZ = Math.Max(root.MaxZ, child.MaxZ);
            }

            // Each axis is made symmetric around the centre using the larger half-extent. For
            // example, CenterX 5, MinX 2 and MaxX 10 give newRadius max(3, 5) = 5, so the box
            // becomes 0..10.
            var newRadius = Math.Max(root.CenterX - root.MinX, root.MaxX - root.CenterX);
            root.MinX = root.CenterX - newRadius;
            root.MaxX = root.CenterX + newRadius;

            newRadius = Math.Max(root.CenterY - root.MinY, root.MaxY - root.CenterY);
            root.MinY = root.CenterY - newRadius;
            root.MaxY = root.CenterY + newRadius;

            newRadius = Math.Max(root.CenterZ - root.MinZ, root.MaxZ - root.CenterZ);
            root.MinZ = root.CenterZ - newRadius;
            root.MaxZ = root.CenterZ + newRadius;

            // Only the index is sent; Mesh is left unset in the IndexAndMesh.
            IndexWriter.UpdateIndexAndMesh(new IndexAndMesh { Index = root });

            SynchronizationToken.CancelationRequested.ToString();
        }

        #endregion Internal Methods
    }
}
