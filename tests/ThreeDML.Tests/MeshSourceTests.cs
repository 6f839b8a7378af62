using System.IO;
using System.Linq;
using ThreeDML.Acute;
using ThreeDML.Db;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class MeshSourceTests
    {
        [Fact]
        public void AcuteExportListsItsNodesTilesBoxAndProjection()
        {
            using var store = new TempStore();
            var path = MeshPipeline.WriteAcuteExport(store.Folder);
            var parser = MeshHelper.GenerateMeshParser(path);
            Assert.IsType<AcuteParser>(parser);
            // There are six nodes: two tiles, each with a root and two leaves.
            Assert.Equal(6, parser.GetNodesCount());
            Assert.Equal(2, parser.GetTilesCount());
            Assert.Equal(32633, parser.GetProjection().GetAuthorityCode());
            Assert.Equal(32633, Create3DML.GetMeshProjection(path).GetAuthorityCode());
            // The box spans node spheres in the order east, height, north. Min east is 500000 + 50
            // - 60, height is 10 ± 60, and max east is 500000 + 250 + 60.
            Assert.Equal(new[] { 500000 - 10.0, -50, 5760050 - 60, 500000 + 310.0, 70, 5760050 + 60 }, parser.GetBBox());

            var nodes = parser.ToList();
            Assert.Equal(6, nodes.Count);
            Assert.Equal(2, nodes.Count(n => n.ParentId == -1));
            // Centres are east, height, north: 500000 + 25, z 10, 5760000 + 50.
            Assert.Equal(new[] { 500025.0, 10, 5760050 }, new[] { nodes[1].CenterX, nodes[1].CenterY, nodes[1].CenterZ });
            Assert.EndsWith(Path.Combine("Tile_0", "a.obj"), nodes[1].MeshPath);
            Assert.Equal(nodes[0].Id, nodes[1].ParentId);
            // A plain model path gets no parser.
            Assert.Null(MeshHelper.GenerateMeshParser(Path.Combine(store.Folder, "model.obj")));

            // A tile written inline in the index counts the nodes it holds.
            var tile = System.Xml.Linq.XDocument.Load(Path.Combine(store.Folder, "Tile_0", "Tile_0.xml")).Root.Element("Tile");
            // The inline tile is tile 0 alone, holding its root and two leaves.
            var inline = Path.Combine(store.Folder, "Tile_0", "LODTreeExport.xml");
            File.WriteAllText(inline, "<LODTreeExport><ModelOriginMode>NodeCenter</ModelOriginMode><SRS>EPSG:32633</SRS><Local x=\"500000\" y=\"5760000\" z=\"0\"/>" + tile + "</LODTreeExport>");
            var inlineParser = MeshHelper.GenerateMeshParser(inline);
            Assert.Equal(3, inlineParser.GetNodesCount());
            Assert.Equal(3, inlineParser.Count());
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void MeshSourceIsUploadedIntoALodTreeWithMiniTrees(int buildAlgorithm)
        {
            using var store = new TempStore();
            var path = MeshPipeline.WriteAcuteExport(store.Folder);
            var project = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(path, "city", null) }, store.Projection, buildAlgorithm);

            Assert.Equal(Project3DMLState.Ready, project.State);
            Assert.True(project.StartMeshIndexId > 0);
            // Leaves are 30 m cubes of 8 vertices, tile roots 60 m cubes.
            Assert.Equal(System.Math.Sqrt(900 / 8.0), project.BestResolution, 6);
            // Only algorithm 2 reports a worst resolution past 60.
            if (buildAlgorithm == 2)
                Assert.True(project.WorstResolution > 60);
            else
                Assert.Equal(System.Math.Sqrt(3600 / 8.0), project.WorstResolution, 6);
            // The box comes from the cube models, not the spheres. East runs from leaf a at 25 -
            // 15 to tile 1's leaf b at 275 + 15. Height is the root's 10 ± 30, and north is 50 ±
            // 30.
            Assert.Equal(new[] { 500010.0, 500290, -20, 40, 5760020, 5760080 }, new[] { project.MinX, project.MaxX, project.MinY, project.MaxY, project.MinZ, project.MaxZ });

            var indexes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().Select(i => i.Index).ToList();
            var originals = indexes.Where(i => i.Source == MeshSource.Original).ToList();
            Assert.Equal(6, originals.Count(i => i.MeshId != -1));
            Assert.All(originals, i => Assert.Contains(indexes, parent => parent.Id == i.ParentId));
            Assert.All(indexes.Where(i => i.ParentId != -3), i => Assert.NotEqual(-1, i.TreeId));
        }

        [Fact]
        public void TileRootOverOneLeafKeepsItsRowWithoutAModel()
        {
            using var store = new TempStore();
            var path = MeshPipeline.WriteAcuteExport(store.Folder, 1, 2, 1);
            var project = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(path, "city", null) }, store.Projection, 1);

            var indexes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().Select(i => i.Index).ToList();
            var originals = indexes.Where(i => i.Source == MeshSource.Original).ToList();
            // Tiles of 1, 2 and 1 leaves give (1 + 1) + (1 + 2) + (1 + 1) = 7 rows.
            Assert.Equal(7, originals.Count);
            // The roots over one leaf are written without a mesh, at their centres.
            Assert.Equal(new[] { 500050.0, 500450 }, originals.Where(i => i.MeshId == -1).Select(i => i.CenterX).OrderBy(x => x));
            Assert.All(originals, i => Assert.Contains(indexes, parent => parent.Id == i.ParentId));
            Assert.All(originals, i => Assert.NotEqual(-1, i.TreeId));
            Assert.True(project.BestResolution > 0 && project.WorstResolution >= project.BestResolution);
            Assert.All(originals.Where(i => i.MeshId != -1), i => Assert.True(i.MinX >= project.MinX && i.MaxX <= project.MaxX && i.MinZ >= project.MinZ && i.MaxZ <= project.MaxZ));
        }

        [Fact]
        public void BuiltStoreAndXpl3ModelsServeAsMeshSources()
        {
            using var store = new TempStore();
            var path = MeshPipeline.WriteAcuteExport(store.Folder);
            var tile = Path.Combine(store.Folder, "Tile_0", "Tile_0.xml");
            // Leaf a of tile 0 now points at an .xpl3 model and gives its own resolution.
            File.WriteAllText(tile, File.ReadAllText(tile).Replace("<ModelPath>a.obj", "<Resolution>2</Resolution><ModelPath>a.xpl3"));
            // Only the bytes being stored unchanged is checked below.
            var xpl3 = new byte[8 + 2 * 24];
            System.Text.Encoding.ASCII.GetBytes("TMS1").CopyTo(xpl3, 0);
            System.BitConverter.GetBytes(2).CopyTo(xpl3, 4);
            System.BitConverter.GetBytes(5.0).CopyTo(xpl3, 8);
            File.WriteAllBytes(Path.Combine(store.Folder, "Tile_0", "a.xpl3"), xpl3);

            // The source's projection is the project's own object: nothing is reprojected, and an
            // .xpl3 model is stored as it is.
            var source = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(path, "city", store.Projection) }, store.Projection, 1);
            var sourceMeshes = new MeshAndIndexDbReader(store.Driver, source).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Contains(sourceMeshes, i => i.Mesh.Data != null && i.Mesh.Data.SequenceEqual(xpl3));

            var copyPath = Path.Combine(store.Folder, "copy.elmerio");
            // A finished store parses as a mesh source too.
            Assert.IsType<_ELMERIOParser>(MeshHelper.GenerateMeshParser(store.Path));
            // The copy has no source projection and a separate Projection object for its target.
            var copy = MeshPipeline.Build(copyPath, new[] { new DataSourceMesh(store.Path, "copy", null) }, new Projection(32633), 1);
            var copied = new MeshAndIndexDbReader(DbDriver.SQLite(copyPath), copy).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            // Row order may differ between stores, so sizes and centres are compared sorted.
            Assert.Equal(sourceMeshes.Select(i => i.Mesh.Data.Length).OrderBy(l => l), copied.Select(i => i.Mesh.Data.Length).OrderBy(l => l));
            Assert.Equal(sourceMeshes.Select(i => i.Index.CenterX).OrderBy(x => x), copied.Select(i => i.Index.CenterX).OrderBy(x => x));
        }

        [Fact]
        public void SecondRunOverTheSameStoreSkipsWhatIsStored()
        {
            using var store = new TempStore();
            var path = MeshPipeline.WriteAcuteExport(store.Folder);
            var sources = new[] { new DataSourceMesh(path, "city", null) };
            long processed = 0;
            // The token asks to cancel once any item has been processed. The progress callback
            // adds up the processed counts.
            var cancelling = new SynchronizationToken(() => processed > 0, (step, count) => processed += step == SynchronizationToken.Progress.ItemProcessed ? count : 0);
            var stopped = MeshPipeline.Build(store.Path, sources, store.Projection, 1, cancelling);
            // Created means the run stopped before the mini-trees.
            Assert.Equal(Project3DMLState.Created, stopped.State);
            var stored = new MeshAndIndexDbReader(store.Driver, stopped).GetIndexCount();
            // At least one row was kept, but not all six.
            Assert.InRange(stored, 1, 5);

            long skipped = 0;
            var resuming = new SynchronizationToken(null, (step, count) => skipped += step == SynchronizationToken.Progress.ItemSkipped ? count : 0);
            var project = MeshPipeline.Build(store.Path, sources, store.Projection, 1, resuming);
            Assert.Equal(Project3DMLState.Ready, project.State);
            // Each row kept by the first run is reported as skipped, not rebuilt.
            Assert.Equal(stored, skipped);
            var originals = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(6, originals.Count);
            // Distinct UIDs show that resuming wrote no node twice.
            Assert.Equal(6, originals.Select(i => i.Index.PredictableItemUID).Distinct().Count());
        }

        [Fact]
        public void PreviewBuildStoresWhereEachMeshIsAndItsDimensions()
        {
            using var store = new TempStore();
            // The folder's name holds a character that XML escapes.
            var path = MeshPipeline.WriteAcuteExport(Directory.CreateDirectory(Path.Combine(store.Folder, "R&D")).FullName);
            var project = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(path, "city", null) }, store.Projection, 1, preview: true);
            Assert.Equal(Project3DMLState.Ready, project.State);

            var meshes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(6, meshes.Count);
            // UID "1" is tile 0's leaf a, as its payload path confirms.
            var leaf = meshes.Single(m => m.Index.PredictableItemUID == "1");
            var payload = System.Text.Encoding.UTF8.GetString(leaf.Mesh.Data);
            // The path is escaped inside the payload. Dimensions are the sphere box ±30 for radius
            // 30, then the centre as east, height, north.
            Assert.Equal("ML00<mesh><path>" + Path.Combine(store.Folder, "R&amp;D", "Tile_0", "a.obj") + "</path><dimensions><item0>-30</item0><item1>-30</item1><item2>-30</item2>" +
                "<item3>30</item3><item4>30</item4><item5>30</item5><item6>500025</item6><item7>10</item7><item8>5760050</item8></dimensions></mesh>", payload);
            // Parsing the XML gives back the unescaped path.
            Assert.Equal(Path.Combine(store.Folder, "R&D", "Tile_0", "a.obj"), System.Xml.Linq.XElement.Parse(payload.Substring(4)).Element("path").Value);
            // Resolution = 2 * Radius / MinRange: the leaf's box is a 60 m cube seen from 120 m.
            Assert.Equal(2 * System.Math.Sqrt(3 * 60 * 60) / 2 / 120, leaf.Index.Resolution, 6);
        }
    }
}
