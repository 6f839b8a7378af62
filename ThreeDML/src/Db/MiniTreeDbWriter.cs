/*
 * Writes mini tree rows for a project into the database, and each public operation runs inside one
 * transaction taken from the driver. WriteTree inserts a single tree, then assigns its new id to
 * the given child rows in batches. UploadData inserts a sequence of trees, writes
 * database-generated ids back into them, and reports progress per tree through the shared
 * synchronization token, which can also stop the loop early. CleanTrees runs the clean statement,
 * then deletes the generated ids it reads afterwards. Every command is built from an adapter
 * statement template together with the project's table prefix.
 */
using ThreeDML;
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Npgsql;
using System.Data.SQLite;
using System.Timers;
using System.Data.Common;

namespace ThreeDML.Db
{
    public class MiniTreeDbWriter : DbAccess, IMiniTreeDbWriter
    {
        private Project3DML Project { get; set; }

        public SynchronizationToken SynchronizationToken { get; set; }

        public MiniTreeDbWriter(DbDriver driver, Project3DML project, SynchronizationToken syncToken = null) : base(driver)
        {
            Project = project;
            // Falls back to a fresh token when none is passed, so UploadData can report progress
            // and check cancellation without null checks.
            SynchronizationToken = syncToken ?? new SynchronizationToken();
        }

        /// <inheritdoc/>
        public long WriteTree(byte[] treeData, long rootNodeId, IList<long> childIds, int partitionSize = 1000)
        {
            return Driver.ExecuteInTransaction(
                (session) =>
                {
                    long treeId = -1;

                    using (DbCommand cmd = session.Command(Adapter.InsertMiniTree, Project.TablePrefix))
                    {
                        Adapter.AddParameter(cmd, treeData, "Data");

                        treeId = Adapter.To<long>(cmd.ExecuteScalar());
                    }

                    // Pairs each child id with its position and groups by integer division, so
                    // 2500 ids with partitionSize 1000 form groups for indexes 0–999, 1000–1999
                    // and 2000–2499, which means three update statements; a partitionSize of zero
                    // throws DivideByZeroException here.
                    var groups = childIds
                    .Select((id, i) => new { Id = id, Index = i })
                    .GroupBy(a => a.Index / partitionSize)
                    ;

                    foreach (var group in groups) {
                        // The ids of one group are joined with commas into the statement template;
                        // an empty childIds list yields no groups, so only the insert runs.
                        using (DbCommand cmd = session.Command(Adapter.UpdateTreeId, Project.TablePrefix, string.Join(",", group.Select(a => a.Id))))
                        {
                            Adapter.AddParameter(cmd, treeId, "TreeId");

                            cmd.ExecuteNonQuery();
                        }
                    }

                    return treeId;
                }
            );
        }

        /// <summary>
        /// Uploads tree data to the database.
        /// </summary>
        /// <param name="enumerator">Trees to add.</param>
        /// <returns>Number of added trees.</returns>
        public long UploadData(IEnumerable<MiniTree> enumerator)
        {
            long addedCount = 0;

            Driver.ExecuteInTransaction((session) =>
            {
                foreach (MiniTree tree in enumerator)
                {
                    object returnedId;

                    // An Id of -1 marks a tree without an id, so the insert that lets the database
                    // generate one is chosen; any other value is inserted as given.
                    using (DbCommand cmd = session.Command(tree.Id == -1 ? Adapter.InsertMiniTree : Adapter.InsertMiniTreeWithId, Project.TablePrefix, "_MeshIndex"))
                    {
                        if (tree.Id != -1) {
                            Adapter.AddParameter(cmd, tree.Id, "Id");
                        } else {
                            Adapter.AddInsertedIdParam(cmd);
                        }
                        Adapter.AddParameter(cmd, tree.Data, "Data");

                        returnedId = cmd.ExecuteScalar();

                        if (tree.Id == -1) {
                            // Writes the generated id back into the tree object, so the caller's
                            // trees carry their database ids after the upload.
                            tree.Id = Adapter.ExtractInsertedId(returnedId, cmd);
                        }
                    }

                    addedCount++;

                    SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);

                    // Cancellation is checked only after the row is inserted and counted, so the
                    // returned count includes the tree that was being written when cancellation
                    // was requested.
                    if (SynchronizationToken.CancelationRequested)
                    {
                        break;
                    }
                }
            });

            return addedCount;
        }

        public void CleanTrees()
        {
            Driver.ExecuteInTransaction((session) =>
            {
                using (DbCommand cmd = session.Command(Adapter.CleanMiniTrees, Project.TablePrefix))
                {
                    cmd.ExecuteNonQuery();
                }

                // Generated ids are read after the tree rows are cleaned, within the same
                // transaction, and then, when there are any, removed in a single statement built
                // from their invariant-culture text.
                var ids = new List<long>();
                using (DbCommand cmd = session.Command(Adapter.GetMiniTreeGeneratedIds, Project.TablePrefix))
                {
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            ids.Add(Adapter.To<long>(rdr.GetValue(0)));
                        }
                    }
                }

                // The delete is skipped when nothing was read, since its id list would otherwise
                // be empty.
                if (ids.Count == 0)
                {
                    return;
                }
                using (DbCommand cmd = session.Command(Adapter.CleanMiniTreeGeneratedIds, Project.TablePrefix, string.Join(",", ids.Select((i) => i.ToString(CultureInfo.InvariantCulture)))))
                {
                    cmd.ExecuteNonQuery();
                }
            });
        }
    }
}
