using System;
using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.IO;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class PostgresStoreTests
    {
        [Fact]
        public void StoreWorksInPostgres()
        {
            using var db = new TempPostgres();
            var repository = new Project3DMLRepository(db.Driver);
            // A new database is expected at schema version 1.0.
            Assert.Equal(new Version(1, 0), db.Driver.SchemaVersion);
            var projection = new Projection(32633);
            var project = repository.CreateOrUpdate(new Project3DML { Name = "city", Projection = projection, WKTFull = projection.GetFullWKT() });
            Assert.Equal(project.Guid, repository.GetProject(project.Id).Guid);
            Assert.Equal(projection.GetFullWKT(), repository.GetProjects().Single().WKTFull);

            // For an EPSG projection the SRS id equals its authority code.
            long srid = repository.GetOrCreateSRS(projection);
            Assert.Equal(32633, srid);
            // A local projection built from two numbers has no EPSG code, so it gets a different
            // id.
            var local = repository.GetOrCreateSRS(new Projection(10, 50));
            Assert.NotEqual(srid, local);
            var layer = repository.CreateOrUpdate(new Project3DMLFeatureLayer(project.Id) { Name = "parcels" });
            // cadastre is a long column so that values above the int range can be checked.
            var attributes = new List<Tuple<string, Type>> { Tuple.Create("owner", typeof(string)), Tuple.Create("height", typeof(double)), Tuple.Create("cadastre", typeof(long)) };
            repository.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition { FeatureLayer = layer, Attributes = attributes, GeometryType = GeometryType.Polygon, Srid = srid });
            Feature Parcel(long fid, double x, string owner)
            {
                // Invariant formatting keeps the WKT decimal separator a dot under any culture.
                // MinY defaults to 0, so each parcel spans Y 0..10.
                var feature = new Feature { FID = fid, WKB = Feature.WKBFromWkt(FormattableString.Invariant($"POLYGON (({x} 0, {x + 10} 0, {x + 10} 10, {x} 10, {x} 0))")), MinX = x, MaxX = x + 10, MaxY = 10 };
                feature.Attributes["owner"] = owner;
                feature.Attributes["height"] = 3.5;
                // 5000000000 + fid exceeds Int32.MaxValue, so a long column narrowed to int would
                // lose it.
                feature.Attributes["cadastre"] = 5000000000L + fid;
                return feature;
            }
            new FeatureDbWriter(db.Driver, layer).UploadFeatures(new[] { Parcel(0, 0, "a"), Parcel(1, 100, "b") }, attributes, srid);
            repository.CreateSpatialIndex(layer);
            var reader = new FeatureDbReader(db.Driver);
            Assert.Equal(2, reader.GetFeatures(layer).Count());
            // This box covers X 95..120, so it hits only the parcel at 100..110.
            Assert.Equal("b", reader.GetFeatures(layer, new Box2D { MinX = 95, MaxX = 120, MinY = -5, MaxY = 5 }).Single().Attributes["owner"]);
            Assert.Equal(1, reader.GetFeatureCount(layer, srid, new Box2D { MinX = -5, MaxX = 5, MinY = -5, MaxY = 5 }));
            var definition = repository.GetProjectFeatureLayerTableDefinition(layer);
            Assert.Equal(GeometryType.Polygon, definition.GeometryType);
            Assert.Equal(new[] { "owner", "height", "cadastre" }, definition.Attributes.Select(a => a.Item1));
            Assert.Equal(typeof(long), definition.Attributes[2].Item2);
            Assert.Equal(5000000001L, reader.GetFeatures(layer, new Box2D { MinX = 95, MaxX = 120, MinY = -5, MaxY = 5 }).Single().Attributes["cadastre"]);
            // One resume entry is expected per uploaded feature.
            Assert.Equal(2, new ResumeStateDbReader(db.Driver).GetResumeState(layer).Count);

            var writer = new MeshAndIndexDbWriter(db.Driver, project);
            var root = new IndexAndMesh { Index = new Index { CenterX = 50, MaxX = 100, MaxY = 10, MaxZ = 100, CenterZ = 50, Resolution = 2, PredictableLayerUID = "Mesh_0", PredictableItemUID = "0", Source = MeshSource.Original }, Mesh = new Mesh { Data = new byte[] { 1, 2 } } };
            // The root is uploaded on its own because the upload assigns its Id, and the child
            // needs that Id as its ParentId.
            writer.UploadData(new[] { root });
            var child = new IndexAndMesh { Index = new Index { CenterX = 20, MaxX = 40, MaxZ = 40, CenterZ = 20, Resolution = 1, ParentId = root.Index.Id, PredictableLayerUID = "Mesh_0", PredictableItemUID = "1", Source = MeshSource.Original }, Mesh = new Mesh { Data = new byte[] { 3 } } };
            writer.UploadData(new[] { child });
            var meshes = new MeshAndIndexDbReader(db.Driver, project);
            // The box overlaps both the root (0..100) and the child (0..40), so the child is
            // picked out by Id.
            Assert.Equal(new byte[] { 3 }, meshes.GetIndexAndMesh(new Box3D { MinX = 0, MaxX = 30, MinY = -1, MaxY = 20, MinZ = 0, MaxZ = 30 }).Single(i => i.Index.Id == child.Index.Id).Mesh.Data);
            Assert.Equal(child.Index.Id, meshes.GetDirectChildren(root.Index).Single().Id);
            Assert.Single(meshes.GetIndexBySource(MeshSource.Original), i => i.Id == child.Index.Id);

            var trees = new MiniTreeDbWriter(db.Driver, project);
            // Clearing first leaves exactly one tree after the write.
            trees.CleanTrees();
            trees.WriteTree(new byte[] { 7 }, root.Index.Id, new List<long> { root.Index.Id, child.Index.Id });
            Assert.Equal(1, new MiniTreeDbReader(db.Driver, project).GetMiniTreeCount());
            // The range holds the smallest and largest index resolution, from the child's 1 and
            // the root's 2.
            Assert.Equal(new[] { 1.0, 2.0 }, repository.GetProjectResolutionRange(project));
            // The largest completed item uid among Mesh_0 rows is the child's "1".
            Assert.Equal(1, new ResumeInfo(new ResumeStateDbReader(db.Driver).GetResumeState(project, "Mesh_0"), "Mesh_0").GetMaxSequentialId());
            trees.CleanTrees();
            Assert.Equal(0, new MiniTreeDbReader(db.Driver, project).GetMiniTreeCount());
            repository.Delete(project);
            Assert.Empty(repository.GetProjects());
        }

        [Fact]
        public void AreaIsExtractedBetweenSqliteAndPostgres()
        {
            using var store = new TempStore();
            using var db = new TempPostgres();
            // The build is made without models, so only meshes and parcels travel.
            var source = LicensedSteps.Create(BuildTests.CityBuild(store, models: false));
            var area = new Box2D { MinX = 499900, MinY = 5759900, MaxX = 500100, MaxY = 5760200 };

            var inPostgres = LicensedSteps.Extract(new Extract3DML(DbDriver.SQLite(BuildTests.Target(store)), db.Driver, area));
            Assert.Equal(Project3DMLState.Ready, inPostgres.State);
            Assert.Equal(3, new MeshAndIndexDbReader(db.Driver, inPostgres).GetIndexAndMesh().Count(i => i.Index.Source == MeshSource.Original));
            var layer = new Project3DMLRepository(db.Driver).GetProjectFeatureLayers(inPostgres.Id).Single(l => l.Name == "parcels");
            Assert.Equal("city", new FeatureDbReader(db.Driver).GetFeatures(layer).Single().Attributes["owner"]);

            var back = DbDriver.SQLite(System.IO.Path.Combine(store.Folder, "back.elmerio"));
            // This box is cut at X 500050, so one of the three original meshes falls outside.
            var smaller = new Box2D { MinX = 499900, MinY = 5759900, MaxX = 500050, MaxY = 5760200 };
            var inSqlite = LicensedSteps.Extract(new Extract3DML(db.Driver, back, smaller));
            Assert.Equal(Project3DMLState.Ready, inSqlite.State);
            // The extracted project's extent takes the requested box edge, not the source extent.
            Assert.Equal(500050, inSqlite.MaxX);
            var meshes = new MeshAndIndexDbReader(back, inSqlite).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(2, meshes.Count);
            // Mini trees are built again in the target; they are not only copied.
            Assert.True(new MiniTreeDbReader(back, inSqlite).GetMiniTreeCount() > 0);
            Assert.Equal(source.Projection.GetAuthorityCode(), inSqlite.Projection.GetAuthorityCode());
        }
    }
}
