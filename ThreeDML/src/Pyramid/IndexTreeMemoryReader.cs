/*
 * Answers the index-reader queries from a list held in memory, using linear LINQ scans in place of
 * database queries. Child, count, root and id lookups are served. Every mesh query and both
 * box-based parent/merge queries throw NotSupportedException, so this reader fits only code that
 * walks or counts indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeDML.Pyramid
{
    using ThreeDML.Db;

    internal class IndexTreeMemoryReader : IMeshAndIndexDbReader
    {
        #region Private Properties

        /// <summary>
        /// The list passed to the constructor is kept as given, and every query reads it directly.
        /// </summary>
        private IList<Index> Data { get; set; }

        #endregion Private Properties

        #region Public Constructors

        public IndexTreeMemoryReader(IList<Index> data)
        {
            Data = data;
        }

        #endregion Public Constructors

        #region Public Methods

        public IList<Index> GetDirectChildren(Index index)
        {
            return Data.Where(i => i.ParentId == index.Id).ToList();
        }

        /// <summary>
        /// Scans the whole list once per candidate, so the cost grows with list size times the
        /// number of parents. The result is one flat list for all the given parents.
        /// </summary>
        public IList<Index> GetDirectChildren(IList<Index> indexes)
        {
            return Data.Where(i => indexes.Any(ii => i.ParentId == ii.Id)).ToList();
        }

        /// <summary>
        /// Without a box this is the list size. With a box, an index is counted when its centre
        /// lies inside on all three axes, bounds inclusive.
        /// </summary>
        public long GetIndexCount(Box3D areaOfInterest = null)
        {
            if (areaOfInterest == null)
            {
                return Data.Count;
            }
            return Data.Count(i => areaOfInterest.MinX <= i.CenterX && i.CenterX <= areaOfInterest.MaxX &&
                                   areaOfInterest.MinZ <= i.CenterZ && i.CenterZ <= areaOfInterest.MaxZ &&
                                   areaOfInterest.MinY <= i.CenterY && i.CenterY <= areaOfInterest.MaxY);
        }

        /// <summary>
        /// Selects indexes whose centre lies inside the given index's box (inclusive) and whose
        /// TreeId is -1.
        /// </summary>
        public IList<Index> GetIndexesUnassignedToMiniTree(Index index)
        {
            return Data.Where(i => index.MinX <= i.CenterX && i.CenterX <= index.MaxX &&
                                   index.MinZ <= i.CenterZ && i.CenterZ <= index.MaxZ &&
                                   index.MinY <= i.CenterY && i.CenterY <= index.MaxY && i.TreeId == -1)
                .ToList();
        }

        /// <summary>
        /// Roots are entries with ParentId -2 or entries that are their own parent.
        /// </summary>
        public IList<Index> GetMiniTreeRoots()
        {
            return Data.Where(i => i.ParentId == -2 || i.Id == i.ParentId).ToList();
        }

        /// <summary>
        /// partitionSize has no effect here; all matching ids are returned in list order.
        /// </summary>
        public IList<Index> GetIndexes(List<long> ids, int partitionSize = 1000)
        {
            return Data.Where(i => ids.Contains(i.Id)).ToList();
        }

        public IEnumerable<Mesh> GetMeshes(IEnumerable<long> ids, int partitionSize = 1000)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IndexAndMesh> GetMeshes(IEnumerable<Index> indexes, int partitionSize = 1000)
        {
            throw new NotSupportedException();
        }

        public IList<Index> GetIndexWithoutParent(double minx, double minz, double miny, double maxx, double maxz,
            double maxy)
        {
            throw new NotSupportedException();
        }

        public long CountMeshesAlreadyGeneratedByMerge(double minx, double minz, double miny, double maxx, double maxz,
            double maxy)
        {
            throw new NotSupportedException();
        }

        #endregion Public Methods
    }
}
