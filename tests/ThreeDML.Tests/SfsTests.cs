using System;
using System.Linq;
using SfsStandIn;
using ThreeDML.Db;
using ThreeDML.IO;
using Xunit;

namespace ThreeDML.Tests
{
    public class SfsTests
    {
        [Fact]
        public void SfsStoreIsReadOverHttp()
        {
            using var store = new TempStore();
            var built = LicensedSteps.Create(BuildTests.CityBuild(store, models: false));
            // The server serves the SQLite store just built, so the results can be compared with a
            // direct read.
            using var server = new SfsServer(BuildTests.Target(store));
            var sfs = DbDriver.SFS(server.Url, "city");
            var repository = new Project3DMLRepository(sfs);

            var project = repository.GetProjects().Single();
            Assert.Equal("city", project.Name);
            Assert.Equal(built.Guid, project.Guid);
            Assert.Equal(built.StartMeshIndexId, project.StartMeshIndexId);
            Assert.Equal(32633, project.Projection.GetAuthorityCode());
            var layers = repository.GetProjectFeatureLayers(project.Id).ToList();
            // Ordinal order puts uppercase before lowercase, so "Unclassified" sorts before
            // "parcels".
            Assert.Equal(new[] { "Unclassified", "parcels" }, layers.Select(l => l.Name).OrderBy(n => n, StringComparer.Ordinal));

            // Mesh boxes carry the northing on Z and the height on Y, unlike the 2D feature boxes.
            var area = new Box3D { MinX = 499900, MaxX = 500100, MinY = -100, MaxY = 100, MinZ = 5759900, MaxZ = 5760200 };
            var meshes = new MeshAndIndexDbReader(sfs, project);
            // The count over HTTP must match the count read straight from the SQLite file.
            Assert.Equal(new MeshAndIndexDbReader(DbDriver.SQLite(BuildTests.Target(store)), built).GetIndexCount(area), meshes.GetIndexCount(area));
            var inArea = meshes.GetIndexAndMesh(area).Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(3, inArea.Count);
            Assert.All(inArea, i => Assert.NotNull(i.Mesh.Data));
            Assert.True(new MiniTreeDbReader(sfs, project).GetMiniTreeCount() > 0);

            var parcels = layers.Single(l => l.Name == "parcels");
            var definition = repository.GetProjectFeatureLayerTableDefinition(parcels);
            // Attribute columns come back in their table order, not sorted.
            Assert.Equal(new[] { "owner", "floors", "height" }, definition.Attributes.Select(a => a.Item1));
            var features = new FeatureDbReader(sfs).GetFeatures(parcels, new Box2D { MinX = 499900, MinY = 5759900, MaxX = 500100, MaxY = 5760200 }).ToList();
            Assert.Equal("city", features.Single().Attributes["owner"]);
            Assert.Equal(500050, features.Single().MaxX);
            Assert.Equal(1, new FeatureDbReader(sfs).GetFeatureCount(parcels, definition.Srid, new Box2D { MinX = 500900, MinY = 5760900, MaxX = 501200, MaxY = 5761200 }));
        }

        [Fact]
        public void AreaOfAnSfsStoreIsExtractedIntoSqlite()
        {
            using var store = new TempStore();
            LicensedSteps.Create(BuildTests.CityBuild(store, models: false));
            using var server = new SfsServer(BuildTests.Target(store));
            var target = DbDriver.SQLite(System.IO.Path.Combine(store.Folder, "part.elmerio"));
            var area = new Box2D { MinX = 499900, MinY = 5759900, MaxX = 500100, MaxY = 5760200 };
            var part = LicensedSteps.Extract(new Extract3DML(DbDriver.SFS(server.Url, "city"), target, area));

            Assert.Equal(Project3DMLState.Ready, part.State);
            Assert.Equal(3, new MeshAndIndexDbReader(target, part).GetIndexAndMesh().Count(i => i.Index.Source == MeshSource.Original));
            var parcels = new Project3DMLRepository(target).GetProjectFeatureLayers(part.Id).Single(l => l.Name == "parcels");
            Assert.Equal("city", new FeatureDbReader(target).GetFeatures(parcels).Single().Attributes["owner"]);
            Assert.True(new MiniTreeDbReader(target, part).GetMiniTreeCount() > 0);
        }

        [Fact]
        public void CachedAnswerIsAskedForAgainOnceItExpires()
        {
            var cache = new Db.SFS.MemoryCache();
            // Zero expiration makes an entry stale as soon as it is stored. The 10 ms sleep
            // ensures time has passed before the second call.
            var expired = new Db.SFS.CachePolicy { Expiration = TimeSpan.Zero };
            Assert.Equal(1, cache.GetOrAdd("GetCapabilities", () => 1, expired));
            System.Threading.Thread.Sleep(10);
            // A stale entry runs the factory again, so the new value 2 is returned.
            Assert.Equal(2, cache.GetOrAdd("GetCapabilities", () => 2, expired));
        }

        [Fact]
        public void ServerErrorComesBackAsTheReportedException()
        {
            using var store = new TempStore();
            store.CreateProject();
            using var server = new SfsServer(store.Path);
            // The server's error text reaches the client as the message of a plain Exception.
            var error = Assert.Throws<Exception>(() => new Project3DMLRepository(DbDriver.SFS(server.Url, "nowhere")).GetProjects().ToList());
            Assert.Equal("No mesh layer named nowhere", error.Message);
        }
    }
}
