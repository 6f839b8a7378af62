/*
 * Reads spatial index nodes and their meshes from the project's prefixed tables through the
 * inherited adapter, which supplies the SQL templates, parameter binding and value conversion.
 * Each public query opens its own connection and fills its template with Project.TablePrefix using
 * invariant-culture formatting. Where a query is bounded, it binds the bounding-box limits by
 * name, then turns the rows into Index, Mesh or IndexAndMesh objects. Most Index rows pass through
 * EnumerateIndexes, which rewrites self-parented nodes so they no longer look like mini-tree
 * roots. Id lists are split into batches and joined into the SQL text instead of being bound as
 * parameters. Four methods are lazy iterators whose connection stays open until the caller
 * finishes or disposes the enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ThreeDML;
using System.Globalization;

namespace ThreeDML.Db
{
    public class MeshAndIndexDbReader : DbAccess, IMeshAndIndexDbReader
    {

        #region Private 
        /// <summary>
        /// Supplies TablePrefix to every query and Projection to each Index built from a row.
        /// </summary>
        private Project3DML Project { get; set; }

        /// <summary>
        /// Performs the sql parsing and loading of the query and mesh data.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        private IEnumerable<Index> EnumerateIndexes(DbCommand cmd)
        {
            // As an iterator this runs nothing until the first MoveNext, so every caller
            // materializes it with ToList or AddRange inside its own using blocks; returning the
            // lazy sequence would let the connection and command be disposed before the reader
            // executes.
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    Index index = new Index(reader.GetValues(), Project.Projection);
                    // The Id >= 0 guard keeps negative ids untouched: a row with Id 7 and ParentId
                    // 7 comes back with ParentId -2, while Id -1 with ParentId -1 is left as read.
                    if (index.Id >= 0 && index.Id == index.ParentId)
                    {
                        //in this case the node is a mini-tree root
                        //we set its parent id to -2 so that it is 
                        //not identified anymore as mini tree root
                        index.ParentId = -2L;
                    }
                    yield return index;
                }
            }
        }
        #endregion

        #region Constructors
        public MeshAndIndexDbReader(DbDriver driver, Project3DML project ):base(driver) { Project = project; }
        #endregion

        /// <summary>
        /// The arguments come in x, z, y order for each corner, so a caller passing x, y, z
        /// positionally would swap the y and z limits.
        /// </summary>
        public IList<Index> GetIndexWithoutParent(double minx, double minz, double miny, double maxx, double maxz, double maxy)
        {
            using(var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using(var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.GetIndexWithoutParent, Project.TablePrefix)))
            {
                Adapter.AddParameter(cmd, minx, "minx");
                Adapter.AddParameter(cmd, minz, "minz");
                Adapter.AddParameter(cmd, miny, "miny");
                Adapter.AddParameter(cmd, maxx, "maxx");
                Adapter.AddParameter(cmd, maxz, "maxz");
                Adapter.AddParameter(cmd, maxy, "maxy");
                // ToList forces the reader to run while the connection and command are still open.
                return EnumerateIndexes(cmd).ToList();
            }
        }

        /// <summary>
        /// The source is counted first, so an empty sequence yields nothing without opening a
        /// connection; note that ids is enumerated twice.
        /// </summary>
        public IEnumerable<Mesh> GetMeshes(IEnumerable<long> ids, int partitionSize = 1000)
        {
            if (ids.Count() == 0)
                yield break;

            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            {
                // Each id is paired with its position, and the position divided by partitionSize
                // picks its batch: 2500 ids with size 1000 give batches 0, 1 and 2 of 1000, 1000
                // and 500 ids, each sent as one query on the same connection. A partitionSize of 0
                // throws DivideByZeroException once grouping runs. Ids with no row simply yield
                // nothing, and rows come in database order.
                foreach (var grp in ids.Select((id, i) => new { Id = id, Index = i }).GroupBy(a => a.Index / partitionSize))
                    using (var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.QueryMeshes, Project.TablePrefix, string.Join(",", grp.Select(a => a.Id)))))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                yield return new Mesh(reader.GetValues());
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Because this is an iterator, the dictionary is built on the first MoveNext and holds
        /// every requested mesh in memory; indexes is enumerated twice, once for ids and once for
        /// pairing.
        /// </summary>
        public IEnumerable<IndexAndMesh> GetMeshes(IEnumerable<Index> indexes, int partitionSize = 1000)
        {
            // Each mesh id is asked for once, so no two batches return the same mesh and
            // ToDictionary sees each id once.
            Dictionary<long, Mesh> meshes = GetMeshes(indexes.Select(index => index.MeshId).Distinct(), partitionSize).ToDictionary(m => m.Id);


            foreach (var currentIndex in indexes)
            {
                // An index whose MeshId matched no returned row is paired with a fresh Mesh()
                // rather than null, so callers can read item.Mesh without a null check.
                var mesh = new Mesh();
                if (meshes.ContainsKey(currentIndex.MeshId))
                {
                    mesh = meshes[currentIndex.MeshId];
                }

                yield return new IndexAndMesh { Index = currentIndex, Mesh = mesh };

            }

        }

        /// <summary>
        /// The scalar result is converted with Adapter.To&lt;long&gt;, so the count arrives as long
        /// whatever numeric type the provider returns.
        /// </summary>
        public long CountMeshesAlreadyGeneratedByMerge(double minx, double minz, double miny, double maxx, double maxz, double maxy)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.CountNodesAlreadyGeneratedByMerge, Project.TablePrefix)))
            {
                Adapter.AddParameter(cmd, minx, "minx");
                Adapter.AddParameter(cmd, minz, "minz");
                Adapter.AddParameter(cmd, miny, "miny");
                Adapter.AddParameter(cmd, maxx, "maxx");
                Adapter.AddParameter(cmd, maxz, "maxz");
                Adapter.AddParameter(cmd, maxy, "maxy");
                return Adapter.To<long>(cmd.ExecuteScalar());
            }

        }

        /// <summary>
        /// Wraps the single node in an array and reuses the list overload, so it shares its SQL and
        /// id formatting.
        /// </summary>
        public IList<Index> GetDirectChildren(Index index)
        {
            return GetDirectChildren(new Index[] { index });
        }

        public IList<Index> GetDirectChildren(IList<Index> indexes)
        {
            // An empty list is rejected before any connection opens, since the joined id text
            // would otherwise be empty inside the query.
            if (indexes.Count == 0)
            {
                throw new ArgumentException("GetDirectChildren indexes is empty");
            }

            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            {
                // Unlike GetMeshes and GetIndexes, ids are not batched here: every id goes into
                // one statement however long the list is.
                var list = indexes.Select(i => i.Id.ToString(CultureInfo.InvariantCulture));
                using (var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.QueryDirectChildren, Project.TablePrefix, string.Join(",", list))))
                {
                    return EnumerateIndexes(cmd).ToList();
                }
            }
        }

        public IList<Index> GetIndexesUnassignedToMiniTree(Index index)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.GetOrphanIndexes, Project.TablePrefix)))
            {
                // Only the X and Z limits of the given node are bound; its Y limits are not passed
                // to this query.
                Adapter.AddParameter(cmd, index.MinX, "minx");
                Adapter.AddParameter(cmd, index.MinZ, "minz");
                Adapter.AddParameter(cmd, index.MaxX, "maxx");
                Adapter.AddParameter(cmd, index.MaxZ, "maxz");

                return EnumerateIndexes(cmd).ToList();
            }
        }

        /// <summary>
        /// Rows still pass through EnumerateIndexes, so a root stored with ParentId equal to its
        /// own Id comes back with ParentId -2.
        /// </summary>
        public IList<Index> GetMiniTreeRoots()
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using(var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture,Adapter.GetMiniTreeRootNodes,Project.TablePrefix)))
            {
                return EnumerateIndexes(cmd).ToList();
            }
        }

        public long GetIndexCount(Box3D areaOfInterest = null)
        {
            using(var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using(var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture,areaOfInterest==null?Adapter.GetIndexCount:Adapter.GetIndexCountInBBox,Project.TablePrefix)))
            {
                if (areaOfInterest != null)
                {
                    Adapter.AddParameter(cmd, areaOfInterest.MinX, "minx");
                    Adapter.AddParameter(cmd, areaOfInterest.MinZ, "minz");
                    Adapter.AddParameter(cmd, areaOfInterest.MinY, "miny");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxX, "maxx");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxZ, "maxz");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxY, "maxy");
                }

                return Adapter.To<long>(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// These rows are built by the private GetIndexAndMesh, not EnumerateIndexes, so the
        /// self-parent rewrite to -2 is not applied. The connection stays open while the caller
        /// iterates.
        /// </summary>
        public IEnumerable<IndexAndMesh> GetIndexAndMesh(Box3D areaOfInterest = null)
        {
            using(var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using(var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture,areaOfInterest==null?Adapter.GetAllIndexAndMesh:Adapter.GetIndexAndMeshInArea,Project.TablePrefix)))
            {
                if (areaOfInterest != null)
                {
                    Adapter.AddParameter(cmd, areaOfInterest.MinX, "minx");
                    Adapter.AddParameter(cmd, areaOfInterest.MinZ, "minz");
                    Adapter.AddParameter(cmd, areaOfInterest.MinY, "miny");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxX, "maxx");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxZ, "maxz");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxY, "maxy");
                }

                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        yield return GetIndexAndMesh(reader.GetValues());
                    }
            }
        }

        public IndexAndMesh GetIndexAndMesh(long indexId)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, String.Format(CultureInfo.InvariantCulture, Adapter.GetIndexAndMeshByIndexId, Project.TablePrefix)))
            {
                Adapter.AddParameter(cmd, indexId, "Id");
                using (var reader = cmd.ExecuteReader())
                    {
                        // No row for the id gives null.
                        if (!reader.Read())
                        {
                            return null;
                        }
                        return GetIndexAndMesh(reader.GetValues());
                    }
            }
        }

        /// <summary>
        /// Each row carries both index and mesh columns. The Index is built first from the row's
        /// own Id, then "Id" is overwritten with MeshId so the Mesh constructor reads the mesh's id
        /// under the key it expects; doing this in the other order would give the index the mesh's
        /// id. The caller's dictionary is changed in place.
        /// </summary>
        private IndexAndMesh GetIndexAndMesh(Dictionary<string,object> values)
        {
            Index index = new Index(values,Project.Projection);
            
            values["Id"] = values["MeshId"];
            Mesh mesh = new Mesh(values);

            return new IndexAndMesh { Index = index, Mesh = mesh };
        }

        public IEnumerable<long> GetIndexIdsInArea(Box3D areaOfInterest)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture, Adapter.GetIndexIdsInArea, Project.TablePrefix)))
            {
                Adapter.AddParameter(cmd, areaOfInterest.MinX, "minx");
                Adapter.AddParameter(cmd, areaOfInterest.MinZ, "minz");
                Adapter.AddParameter(cmd, areaOfInterest.MinY, "miny");
                Adapter.AddParameter(cmd, areaOfInterest.MaxX, "maxx");
                Adapter.AddParameter(cmd, areaOfInterest.MaxZ, "maxz");
                Adapter.AddParameter(cmd, areaOfInterest.MaxY, "maxy");
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        // Ids are yielded one by one while the reader is open, each converted from
                        // the "Id" column with Adapter.To<long>.
                        yield return Adapter.To<long>(reader["Id"]);
                    }
            }
        }

        
        public long GetMeshSizes(Box3D areaOfInterest = null)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture, areaOfInterest == null ? Adapter.GetAllMeshSizes : Adapter.GetMeshSizesInArea, Project.TablePrefix)))
            {
                if (areaOfInterest != null)
                {
                    Adapter.AddParameter(cmd, areaOfInterest.MinX, "minx");
                    Adapter.AddParameter(cmd, areaOfInterest.MinZ, "minz");
                    Adapter.AddParameter(cmd, areaOfInterest.MinY, "miny");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxX, "maxx");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxZ, "maxz");
                    Adapter.AddParameter(cmd, areaOfInterest.MaxY, "maxy");
                }
                try
                {
                    // A DbException from the size query turns into -1, so callers must treat -1 as
                    // failure rather than size; other exception types still propagate.
                    return Adapter.To<long>(cmd.ExecuteScalar());
                }
                catch (DbException)
                {
                    return -1;
                }
            }

        }

        public IList<Index> GetIndexBySource(MeshSource meshSource)
        {
            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            using (var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture, Adapter.GetIndexBySource, Project.TablePrefix)))
            {
                // The enum is bound as its int value.
                Adapter.AddParameter(cmd, (int)meshSource, "source");
                return EnumerateIndexes(cmd).ToList();
            }
        }

        /// <summary>
        /// This batches like GetMeshes but collects eagerly: an empty list returns an empty result
        /// without opening a connection, and results follow batch order, then database order within
        /// a batch.
        /// </summary>
        public IList<Index> GetIndexes(List<long> ids, int partitionSize = 1000)
        {
            var ret = new List<Index>();
            if (ids.Count == 0) return ret;

            using (var conn = Driver.Adapter.OpenConnection(Driver.ConnectionString))
            {
                foreach (var grp in ids.Select((id, i) => new { Id = id, Index = i }).GroupBy(a => a.Index / partitionSize))
                    using (var cmd = Adapter.Command(conn, string.Format(CultureInfo.InvariantCulture, Adapter.GetIndexById, Project.TablePrefix, string.Join(",", grp.Select(a => a.Id)))))
                        ret.AddRange(EnumerateIndexes(cmd));
            }
            return ret;
        }

    }
}
