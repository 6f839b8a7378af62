using System;
using System.Linq;
using ThreeDML.FeatureLayer;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class ClassificationTests
    {
        [Fact]
        public void VectorFileOpensAsALayerOfMeasuredFeatures()
        {
            using var store = new TempStore();
            var path = ClassificationData.WriteParcels(store.Folder);
            using var parser = FeatureLayerParser.Create(path);
            Assert.IsType<OGRParser>(parser);
            Assert.Equal(2, parser.GetFeatureCount());
            Assert.Equal(new[] { 500000.0, 5760030, 501100, 5761010 }, parser.GetBBox());
            Assert.Equal(32633, parser.GetProjection().GetAuthorityCode());
            Assert.Equal(GeometryType.Polygon, parser.GetGeometryType());
            Assert.Equal(new[] { Tuple.Create("owner", typeof(string)), Tuple.Create("floors", typeof(int)), Tuple.Create("height", typeof(double)) }, parser.GetAttributes());

            var features = parser.ToList();
            Assert.Equal(2000, features[0].GeomArea, 6);
            Assert.Equal(180, features[0].GeomLen, 6);
            Assert.Equal("city", features[0].Attributes["owner"]);
            Assert.Equal(3, features[0].Attributes["floors"]);
            Assert.Equal(new[] { 500000.0, 500050, 5760030, 5760070 }, new[] { features[0].MinX, features[0].MaxX, features[0].MinY, features[0].MaxY });

            using var buffered = FeatureLayerParser.Create(path, null, 2.0);
            var grown = buffered.First();
            Assert.Equal(499998, grown.MinX, 6);
            Assert.True(grown.GeomArea > 2000 + 2 * 180);

            using var again = FeatureLayerParser.Create(path);
            var wgs84 = new Projection(4326);
            var reprojected = FeatureLayerParser.Reproject(again, wgs84).First();
            Assert.Same(wgs84, reprojected.Projection);
            Assert.InRange(reprojected.MinX, 14.99, 15.01);
            Assert.InRange(reprojected.MinY, 51.98, 52.0);
            Assert.Throws<NotSupportedException>(() => FeatureLayerParser.Create(System.IO.Path.Combine(store.Folder, "layer.csv")));

            // A multipolygon in a layer of single-part type is measured as the polygon it is made,
            // and a time-only field gives that time of day.
            var lots = ClassificationData.WriteSpatiaLite(System.IO.Path.Combine(store.Folder, "lots.sqlite"),
                "CREATE TABLE lots (id INTEGER PRIMARY KEY, opens TIME)",
                "SELECT AddGeometryColumn('lots', 'geom', 32633, 'GEOMETRY', 'XY')",
                "INSERT INTO lots (opens, geom) VALUES ('08:30:00', GeomFromText('MULTIPOLYGON(((500000 5760030, 500050 5760030, 500050 5760070, 500000 5760070, 500000 5760030)))', 32633))");
            using var lotsParser = FeatureLayerParser.Create(lots);
            var lot = lotsParser.Single();
            Assert.Equal(2000, lot.GeomArea, 6);
            Assert.Equal(new TimeSpan(8, 30, 0), ((DateTime)lot.Attributes["opens"]).TimeOfDay);
        }

        [Fact]
        public void ClassificationLayerUploadsResumably()
        {
            using var store = new TempStore();
            var project = store.CreateProject();
            var sources = new[] { new DataSourceClassification("parcels", ClassificationData.WriteParcels(store.Folder), null, 0.5) };
            new UploadFeatureLayersTo3DML(store.Driver, project, sources, null).Execute();
            var layer = store.Repository.GetProjectFeatureLayers(project.Id).Single();
            Assert.Equal("parcels", layer.Name);
            Assert.Equal(0.5, layer.Tolerance);
            Assert.Equal("Classification_0", layer.PredictableLayerUID);
            var reader = new IO.FeatureDbReader(store.Driver);
            Assert.Equal(2, reader.GetFeatureCount(layer));

            long skipped = 0;
            var token = new SynchronizationToken(null, (step, count) => skipped += step == SynchronizationToken.Progress.ItemSkipped ? count : 0);
            new UploadFeatureLayersTo3DML(store.Driver, project, sources, token).Execute();
            Assert.True(skipped >= 2);
            Assert.Single(store.Repository.GetProjectFeatureLayers(project.Id));
            Assert.Equal(new[] { "city", "port" }, reader.GetFeatures(layer).Select(f => f.Attributes["owner"]).OrderBy(o => o));
        }

        [Fact]
        public void MeshesAreClassifiedWhileTheyUpload()
        {
            using var store = new TempStore();
            var mesh = MeshPipeline.WriteAcuteExport(store.Folder);
            var parcels = new[] { new DataSourceClassification("parcels", ClassificationData.WriteParcels(store.Folder), null) };
            var project = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(mesh, "city", null) }, store.Projection, 1, classifications: parcels);
            Assert.Equal(Project3DMLState.Ready, project.State);
            var layers = store.Repository.GetProjectFeatureLayers(project.Id).ToList();
            Assert.Equal(new[] { "parcels", "Unclassified" }, layers.Select(l => l.Name).OrderBy(n => n));
            Assert.Equal(-1, layers.Single(l => l.Name == "Unclassified").Index);

            // Without a parcel over any mesh, nothing is left unclassified.
            using var apart = new TempStore();
            var far = ClassificationData.WriteParcels(apart.Folder);
            var meshApart = MeshPipeline.WriteAcuteExport(apart.Folder);
            var farParcel = new[] { new DataSourceClassification("parcels", far, null) };
            Db.DbDriver.SQLite(far).Execute(s => s.Command("DELETE FROM parcels WHERE owner = 'city'").ExecuteNonQuery());
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            MeshPipeline.Build(apart.Path, new[] { new DataSourceMesh(meshApart, "city", null) }, apart.Projection, 1, classifications: farParcel);
            Assert.Equal(new[] { "parcels" }, apart.Repository.GetProjectFeatureLayers(1).Select(l => l.Name));
        }

        [Fact]
        public void BimFileIsALayerOfAttributeOnlyFeatures()
        {
            using var store = new TempStore();
            var ifc = System.IO.Path.Combine(store.Folder, "house.ifc");
            System.IO.File.WriteAllText(ifc, string.Join("\n",
                "ISO-10303-21;", "DATA;",
                "#1= IFCCARTESIANPOINT((0.,0.,0.));",
                "#2= IFCCARTESIANPOINT((12.5,8.,6.));",
                "#5= IFCSITE('0aaaaaaaaaaaaaaaaaaaaa',#9,'Site',$,$,#20,$,$,.ELEMENT.,(52,30,0,0),(13,24,0,0),34.,$,$);",
                "#6= IFCWALL('1bbbbbbbbbbbbbbbbbbbbb',#9,'North wall','Brick',$,#21,#30,$);",
                "#7= IFCRELAGGREGATES('2ccccccccccccccccccccc',#9,$,$,#5,(#6));",
                "ENDSEC;", "END-ISO-10303-21;"));
            using (var parser = FeatureLayerParser.Create(ifc, new Projection(4326)))
            {
                Assert.IsType<FbxParser>(parser);
                Assert.Equal(2, parser.GetFeatureCount());
                Assert.Equal(GeometryType.Point, parser.GetGeometryType());
                Assert.Equal(new[] { "Name", "Type", "GlobalId", "Description" }, parser.GetAttributes().Select(a => a.Item1));
                var wall = parser.ToList()[1];
                Assert.Equal("North wall", wall.Attributes["Name"]);
                Assert.Equal("IFCWALL", wall.Attributes["Type"]);
                Assert.Equal("Brick", wall.Attributes["Description"]);
                Assert.Equal(ifc + "|1", wall.Attributes["ModelPath"]);
                Assert.Null(wall.WKB);
                Assert.Equal(new[] { 0.0, 0, 0, 12.5, 8, 6 }, parser.GetBBox());
                var pivot = parser.GetPivot().Value;
                Assert.Equal(13.4, pivot.X.Value, 6);
                Assert.Equal(52.5, pivot.Y.Value, 6);
                Assert.Equal(34, pivot.Height.Value, 6);
                Assert.Equal(4326, new Projection(pivot.WKT).GetAuthorityCode());
            }

            var fbx = System.IO.Path.Combine(store.Folder, "tower.fbx");
            System.IO.File.WriteAllText(fbx, "; FBX 7.4.0 project file\nObjects:  {\n\tGeometry: 10, \"Geometry::\", \"Mesh\" {\n\t\tVertices: *6 {\n\t\t\ta: -1,0,-2,3,40,2\n\t\t}\n\t}\n\tModel: 20, \"Model::Tower\", \"Mesh\" {\n\t}\n}\n");
            var towerParser = FeatureLayerParser.Create(fbx);
            using (var parser = towerParser)
            {
                var tower = parser.Single();
                Assert.Equal("Tower", tower.Attributes["Name"]);
                Assert.Equal("20", tower.Attributes["Id"]);
                Assert.Equal(new[] { -1.0, 0, -2, 3, 40, 2 }, parser.GetBBox());
                Assert.Null(parser.GetPivot().Value.X);
                // Another file's location is read from that file.
                Assert.Equal(13.4, parser.GetPivot(ifc).Value.X.Value, 6);
            }
            // A disposed parser has let go of its loader.
            Assert.True(((System.Runtime.InteropServices.SafeHandle)typeof(FbxParser).GetField("Handle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(towerParser)).IsClosed);

            var binary = System.IO.Path.Combine(store.Folder, "binary.fbx");
            System.IO.File.WriteAllText(binary, "Kaydara FBX Binary  \0");
            Assert.Contains("binary.fbx", Assert.ThrowsAny<Exception>(() => FeatureLayerParser.Create(binary)).Message);
        }
    }
}
