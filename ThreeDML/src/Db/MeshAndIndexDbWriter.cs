/*
 * Writes index nodes and their meshes into the project's prefixed tables, inserting new rows or
 * updating existing ones inside driver-managed transactions. UploadData streams IndexAndMesh
 * items, using either one transaction per item or one for the whole sequence. It counts the items,
 * reports progress to the synchronization token, and stops early when cancellation is requested.
 * UploadToDatabase inserts the mesh first so that its generated id can be copied into the index
 * before the index is inserted, and UpdateInDatabase keeps the same mesh-then-index order for
 * updates. UploadDataAsParentMesh inserts a parent node and re-points batches of child rows to it,
 * all in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ThreeDML;
using System.Data;

namespace ThreeDML.Db
{
    public class MeshAndIndexDbWriter : DbAccess, IMeshAndIndexDbWriter
    {

        /// <summary>
        /// Supplies TablePrefix for every statement this writer builds.
        /// </summary>
        private Project3DML Project { get; set; }

        #region Constructors
        public MeshAndIndexDbWriter(DbDriver driver, Project3DML project, SynchronizationToken syncToken = null) : base(driver)
        {
            Project = project;
            // A caller that passes no token still gets one, so progress reporting and cancellation
            // checks never see null; per-item transactions are the default mode.
            this.SynchronizationToken = syncToken ?? new SynchronizationToken();
            TransactionPerMesh = true;
        }
        #endregion


        public bool TransactionPerMesh
        {
            get;
            set;
        }

        /// <summary>
        /// Receives one progress report per qualifying item and is polled for cancellation after
        /// every item.
        /// </summary>
        public SynchronizationToken SynchronizationToken { get; set; }

        /// <summary>
        /// Uploads mesh and indexes to the database. 
        /// If this MeshAndIndexDbWriter is TransactionPerMesh, each pair of mesh and index will be uploaded in its own transaction and thus be able to commit independantly,
        /// if TransactionPerMesh is false, the whole batch will upload in one transaction
        /// </summary>
        /// <param name="enumerator"></param>
        /// <returns></returns>
        public virtual long UploadData(IEnumerable<IndexAndMesh> enumerator, bool skipNullMeshes = false)
        {
            //meshes can be in their own transaction, so that they can commit independantly in the case of concurrent uploads
            //however if there is no concurrency this configuration may slow down
            if (TransactionPerMesh)
                return UploadData(enumerator, a => a(null), (_, item) =>
                {
                    // In per-item mode the wrapper just runs the loop with a null session, which
                    // this lambda ignores; each item opens its own transaction below. With
                    // skipNullMeshes set, an item whose mesh has no data is dropped before any
                    // transaction opens, yet it still counts toward the returned total.
                    if (item.Mesh.Data == null && skipNullMeshes)
                        return;
                    // In a new transaction :( Not nice, but the index needs to be able to commit independently...
                    Driver.ExecuteInTransaction(session => UploadToDatabase(session, item));
                });


            // Here a single ExecuteInTransaction wraps the whole loop, and every item is written
            // through that one shared session.
            return UploadData(enumerator, action => Driver.ExecuteInTransaction(action), (session, item) =>
            {
                if (item.Mesh.Data == null && skipNullMeshes)
                    return;

                UploadToDatabase(session, item);
            });
        }

        /// <summary>
        /// wrapAction decides where the session comes from, and uploadAction writes one item. The
        /// count includes every enumerated item, including nulls and skipped ones: with five items
        /// and cancellation requested while the third is processed, the loop counts three and
        /// returns 3.
        /// </summary>
        private long UploadData(IEnumerable<IndexAndMesh> enumerator, Action<Action<DbSession>> wrapAction, Action<DbSession,IndexAndMesh> uploadAction)
        {
            long count = 0;
            wrapAction(session =>
            {
                foreach (var item in enumerator)
                {
                    //the item can be a mini tree root but in that case the index is skipped
                    //so we always upload it
                    if(item!=null)
                        uploadAction(session, item);

                    count++;

                    // Progress can therefore total less than the returned count.
                    if (item != null && item.Index.ParentId == -1 && item.Index.CalculatedBBoxWKB==null)
                        //only count indexes that will be in possible mini tree
                        SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);
                    // Cancellation is checked only after the current item has been written and
                    // counted, so an item is never abandoned partway.
                    if (SynchronizationToken.CancelationRequested)
                        break;
                }
            });
            return count;
        }


        #region Database logic
        private void UploadToDatabase(DbSession session, IndexAndMesh item)
        {
            // A skipped node writes nothing and gets no new id, leaving Index.Id and MeshId as
            // they were.
            if (item.Index.Skip) return;

            // A null or zero-length Data inserts no mesh row; the index is still inserted with
            // whatever MeshId it already holds.
            bool indexHasMesh = item.Mesh.Data != null && item.Mesh.Data.Length > 0;
            if (indexHasMesh)
            {
                // An Id of -1 lets the database assign the id, captured through the inserted-id
                // parameter; any other value is inserted explicitly.
                using (var meshCmd = session.Command(item.Mesh.Id == -1 ? Adapter.InsertMesh : Adapter.InsertMeshWithId, Project.TablePrefix))
                {
                    if (item.Mesh.Id != -1)
                        Adapter.AddParameter(meshCmd, item.Mesh.Id, "Id");
                    else Adapter.AddInsertedIdParam(meshCmd);
                    Adapter.AddParameter(meshCmd, item.Mesh.Data, "Data");

                    object result = meshCmd.ExecuteScalar();
                    // The generated id is written back onto the caller's Mesh, and then onto
                    // Index.MeshId, before the index insert needs it.
                    if (item.Mesh.Id == -1) item.Mesh.Id = Adapter.ExtractInsertedId(result, meshCmd);

                    item.Index.MeshId = item.Mesh.Id;
                }
            }
            using (var indexCmd = session.Command(item.Index.Id == -1 ? Adapter.InsertIndex : Adapter.InsertIndexWithId, Project.TablePrefix))
            {
                if (item.Index.Id != -1)
                    Adapter.AddParameter(indexCmd, item.Index.Id, "Id");
                else Adapter.AddInsertedIdParam(indexCmd);

                Adapter.AddParameter(indexCmd, item.Index.MeshId, "MeshId");
                Adapter.AddParameter(indexCmd, item.Index.Radius, "Radius");
                Adapter.AddParameter(indexCmd, item.Index.Resolution, "Resolution");
                Adapter.AddParameter(indexCmd, item.Index.CenterX, "CenterX");
                Adapter.AddParameter(indexCmd, item.Index.CenterY, "CenterY");
                Adapter.AddParameter(indexCmd, item.Index.CenterZ, "CenterZ");
                Adapter.AddParameter(indexCmd, item.Index.MinRange, "MinRange");
                Adapter.AddParameter(indexCmd, item.Index.ParentId, "ParentId");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinX, "RadiusMinX");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxX, "RadiusMaxX");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinY, "RadiusMinY");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxY, "RadiusMaxY");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinZ, "RadiusMinZ");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxZ, "RadiusMaxZ");
                Adapter.AddParameter(indexCmd, item.Index.MinX, "MinX");
                Adapter.AddParameter(indexCmd, item.Index.MaxX, "MaxX");
                Adapter.AddParameter(indexCmd, item.Index.MinY, "MinY");
                Adapter.AddParameter(indexCmd, item.Index.MaxY, "MaxY");
                Adapter.AddParameter(indexCmd, item.Index.MinZ, "MinZ");
                Adapter.AddParameter(indexCmd, item.Index.MaxZ, "MaxZ");
                Adapter.AddParameter(indexCmd, item.Index.TreeId, "TreeId");
                // MeshSize is the byte length of the mesh data, or 0 when there is none; the
                // update path falls back to the stored size instead.
                if (item.Mesh != null && item.Mesh.Data != null)
                    Adapter.AddParameter(indexCmd, item.Mesh.Data.Length, "MeshSize");
                else Adapter.AddParameter(indexCmd, 0, "MeshSize");
                Adapter.AddParameter(indexCmd, (int)item.Index.Source, "Source");
                Adapter.AddParameter(indexCmd, item.Index.PredictableItemUID, "PredictableItemUID");
                Adapter.AddParameter(indexCmd, item.Index.PredictableLayerUID, "PredictableLayerUID");

                object result = indexCmd.ExecuteScalar();
                // Writing the new id back lets UploadDataAsParentMesh use it as the children's
                // ParentId in the same transaction.
                if (item.Index.Id == -1) item.Index.Id = Adapter.ExtractInsertedId(result, indexCmd);
            }
        }

        /// <summary>
        /// The parent is inserted first, then children are re-pointed in batches of partitionSize
        /// ids joined into UpdateParent: 1500 child ids with size 1000 give two updates.
        /// Disconnected children receive ParentId -3. The result is the sum of rows affected by all
        /// updates. If the parent's index is marked Skip, nothing is inserted and children receive
        /// its Index.Id unchanged.
        /// </summary>
        public virtual int UploadDataAsParentMesh(IndexAndMesh indexAndMesh, IEnumerable<long> childIds, IEnumerable<long> disconnecteChildIds = null, int partitionSize = 1000)
        {
            return Driver.ExecuteInTransaction(session =>
            {
                UploadToDatabase(session, indexAndMesh);

                int count = 0;
                foreach (var grp in childIds.Select((id, i) => new { Id = id, Index = i }).GroupBy(a => a.Index / partitionSize))
                    using (var updateCmd = session.Command(Adapter.UpdateParent, Project.TablePrefix, string.Join(",", grp.Select(a => a.Id))))
                    {
                        Adapter.AddParameter(updateCmd, indexAndMesh.Index.Id, "ParentId");

                        count += updateCmd.ExecuteNonQuery();
                    }
                if (disconnecteChildIds != null)
                    foreach (var grp in disconnecteChildIds.Select((id, i) => new { Id = id, Index = i }).GroupBy(a => a.Index / partitionSize))
                        using (var updateCmd = session.Command(Adapter.UpdateParent, Project.TablePrefix, string.Join(",", grp.Select(a => a.Id))))
                        {
                            Adapter.AddParameter(updateCmd, -3, "ParentId");

                            count += updateCmd.ExecuteNonQuery();
                        }
                return count;
            });
        }

        public virtual void UpdateIndexAndMesh(IndexAndMesh item)
        {
            //updates do not require to be in their own transaction since concurrent index creation will not occur on an already created index
            Driver.ExecuteInTransaction(session => UpdateInDatabase(session, item));

        }

        /// <summary>
        /// The whole sequence is written through one session, so every item shares a single
        /// transaction.
        /// </summary>
        public virtual void UpdateIndexAndMesh(IEnumerable<IndexAndMesh> items)
        {
            //updates do not require to be in their own transaction since concurrent index creation will not occur on an already created index
            Driver.ExecuteInTransaction(session =>
            {
                foreach (var item in items)
                    UpdateInDatabase(session, item);
            });

        }

        private void UpdateInDatabase(DbSession session, IndexAndMesh item)
        {
            if (item.Index.Skip) return;

            // Unlike the insert path, a non-null but empty Data still triggers the mesh update;
            // the mesh's existing Id is used, with no new id generated.
            if (item.Mesh != null && item.Mesh.Data != null)
            {
                using (var meshCmd = session.Command(Adapter.UpdateMesh, Project.TablePrefix))
                {
                    Adapter.AddParameter(meshCmd, item.Mesh.Id, "Id");
                    Adapter.AddParameter(meshCmd, item.Mesh.Data, "Data");

                    meshCmd.ExecuteNonQuery();
                }

            }

            // Source is not among the values bound here, unlike in the insert.
            using (var indexCmd = session.Command(Adapter.UpdateIndex, Project.TablePrefix))
            {
                Adapter.AddParameter(indexCmd, item.Index.Id, "Id");
                Adapter.AddParameter(indexCmd, item.Index.MeshId, "MeshId");
                Adapter.AddParameter(indexCmd, item.Index.Radius, "Radius");
                Adapter.AddParameter(indexCmd, item.Index.Resolution, "Resolution");
                Adapter.AddParameter(indexCmd, item.Index.CenterX, "CenterX");
                Adapter.AddParameter(indexCmd, item.Index.CenterY, "CenterY");
                Adapter.AddParameter(indexCmd, item.Index.CenterZ, "CenterZ");
                Adapter.AddParameter(indexCmd, item.Index.MinRange, "MinRange");
                Adapter.AddParameter(indexCmd, item.Index.ParentId, "ParentId");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinX, "RadiusMinX");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxX, "RadiusMaxX");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinY, "RadiusMinY");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxY, "RadiusMaxY");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMinZ, "RadiusMinZ");
                Adapter.AddParameter(indexCmd, item.Index.RadiusMaxZ, "RadiusMaxZ");
                Adapter.AddParameter(indexCmd, item.Index.MinX, "MinX");
                Adapter.AddParameter(indexCmd, item.Index.MaxX, "MaxX");
                Adapter.AddParameter(indexCmd, item.Index.MinY, "MinY");
                Adapter.AddParameter(indexCmd, item.Index.MaxY, "MaxY");
                Adapter.AddParameter(indexCmd, item.Index.MinZ, "MinZ");
                Adapter.AddParameter(indexCmd, item.Index.MaxZ, "MaxZ");
                Adapter.AddParameter(indexCmd, item.Index.TreeId, "TreeId");
                // Without mesh data, the node's own MeshSize is written back, so the stored size
                // is kept rather than reset to 0 as an insert would do.
                if (item.Mesh != null && item.Mesh.Data != null)
                    Adapter.AddParameter(indexCmd, item.Mesh.Data.Length, "MeshSize");
                else Adapter.AddParameter(indexCmd, item.Index.MeshSize, "MeshSize");
                Adapter.AddParameter(indexCmd, item.Index.PredictableItemUID, "PredictableItemUID");
                Adapter.AddParameter(indexCmd, item.Index.PredictableLayerUID, "PredictableLayerUID");


                indexCmd.ExecuteNonQuery();
            }
        }

        #endregion

    }
}
