using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using Xunit;

namespace ThreeDML.Tests
{
    public class SqliteMeshTests
    {
        /// <summary>
        /// size is the half-width on X and Z. Y is always 0..10 with its centre at 5.
        /// </summary>
        private static IndexAndMesh Node(double x, double z, double size, double resolution, string uid, byte[] data)
        {
            var index = new Index
            {
                CenterX = x, CenterY = 5, CenterZ = z, MinX = x - size, MaxX = x + size, MinY = 0, MaxY = 10, MinZ = z - size, MaxZ = z + size,
                Resolution = resolution, MinRange = 100, Source = MeshSource.Original, PredictableLayerUID = "Mesh_0", PredictableItemUID = uid,
            };
            return new IndexAndMesh { Index = index, Mesh = new Mesh { Data = data } };
        }

        [Fact]
        public void IndexAndMeshRowsAreWrittenAndReadByAreaParentAndId()
        {
            using var store = new TempStore();
            var project = store.CreateProject();
            var writer = new MeshAndIndexDbWriter(store.Driver, project);
            // The root covers 0..100 on X and Z. West covers 0..50 and east covers 50..100.
            var root = Node(50, 50, 50, 4, "0", new byte[] { 1, 2, 3 });
            // UploadData returns the number of rows written and assigns Id and MeshId, which the
            // children rely on.
            Assert.Equal(1, writer.UploadData(new[] { root }));
            var west = Node(25, 50, 25, 1, "1", new byte[] { 4 });
            var east = Node(75, 50, 25, 2, "2", new byte[] { 5, 6 });
            // Parents must be uploaded first, since ParentId needs the Id assigned on upload.
            west.Index.ParentId = east.Index.ParentId = root.Index.Id;
            writer.UploadData(new[] { west, east });
            Assert.NotEqual(-1, east.Index.MeshId);

            east.Index.MaxY = 20;
            // Raising east's MaxY to 20 must reach the stored row; the bounding box check below
            // depends on it.
            writer.UpdateIndexAndMesh(east);

            var reader = new MeshAndIndexDbReader(store.Driver, project);
            Assert.Equal(3, reader.GetIndexCount());
            // X 60..100 excludes west, whose MaxX is 50.
            var inArea = reader.GetIndexAndMesh(new Box3D { MinX = 60, MaxX = 100, MinY = -1, MaxY = 100, MinZ = 0, MaxZ = 100 }).ToList();
            Assert.Equal(new[] { root.Index.Id, east.Index.Id }, inArea.Select(i => i.Index.Id).OrderBy(i => i));
            var inEast = inArea.Single(i => i.Index.Id == east.Index.Id);
            Assert.Equal(new byte[] { 5, 6 }, inEast.Mesh.Data);
            Assert.Equal(20, inEast.Index.MaxY);
            Assert.Equal(new[] { west.Index.Id, east.Index.Id }, reader.GetDirectChildren(root.Index).Select(i => i.Id).OrderBy(i => i));
            Assert.Equal(2, reader.GetIndexes(new List<long> { root.Index.Id, west.Index.Id }).Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, reader.GetMeshes(new[] { root.Index.MeshId }).Single().Data);
            Assert.Equal(new byte[] { 4 }, reader.GetIndexAndMesh(west.Index.Id).Mesh.Data);

            var trees = new MiniTreeDbWriter(store.Driver, project);
            long treeId = trees.WriteTree(new byte[] { 9, 9 }, root.Index.Id, new List<long> { root.Index.Id, west.Index.Id, east.Index.Id });
            Assert.Equal(1, new MiniTreeDbReader(store.Driver, project).GetMiniTreeCount());
            Assert.Equal(new byte[] { 9, 9 }, store.Repository.GetMeshIndex(project, treeId).Result);
            // Minimum and maximum resolution: 1 from west and 4 from the root.
            Assert.Equal(new[] { 1.0, 4.0 }, store.Repository.GetProjectResolutionRange(project));
            // Order is min X, max X, min Y, max Y, min Z, max Z. Max Y is 20 only because of the
            // update above.
            Assert.Equal(new[] { 0.0, 100, 0, 20, 0, 100 }, store.Repository.GetProjectBBox(project, true));

            var resume = new ResumeInfo(new ResumeStateDbReader(store.Driver).GetResumeState(project, "Mesh_0"), "Mesh_0");
            // The largest item uid written under Mesh_0 is "2".
            Assert.Equal(2, resume.GetMaxSequentialId());
            Assert.Equal(east.Index.Id, resume.GetCompletedId("2"));

            trees.CleanTrees();
            Assert.Equal(0, new MiniTreeDbReader(store.Driver, project).GetMiniTreeCount());
            // After the trees are cleared, all three indexes count as unassigned again.
            Assert.Equal(3, reader.GetIndexesUnassignedToMiniTree(root.Index).Count);
        }
    }
}
