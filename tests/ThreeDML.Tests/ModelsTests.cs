using System.IO;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.IO;
using ThreeDML.Models;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class ModelsTests
    {
        /// <summary>
        /// A point layer of two trees in UTM 33N, each naming its model, and a cube model beside it.
        /// </summary>
        internal static string WriteTrees(string folder)
        {
            var path = ClassificationData.WriteSpatiaLite(Path.Combine(folder, "trees.sqlite"),
                "CREATE TABLE trees (id INTEGER PRIMARY KEY, model TEXT, height REAL, heading REAL)",
                "SELECT AddGeometryColumn('trees', 'geom', 32633, 'POINT', 'XY')",
                "INSERT INTO trees (model, height, heading, geom) VALUES ('cube.obj', 12, 90, GeomFromText('POINT(500100 5760100)', 32633))",
                "INSERT INTO trees (model, height, heading, geom) VALUES ('cube.obj', 4, 0, GeomFromText('POINT(500300 5760100)', 32633))");
            File.WriteAllLines(Path.Combine(folder, "cube.obj"), new[] { "v -1 0 -2", "v 1 0 -2", "v 1 3 2", "v -1 3 2" });
            return path;
        }

        internal static DataSourceModels Trees(string path, IAltitudeService altitude = null)
        {
            return new DataSourceModels("trees", path, model: "[model]", altitudeOffset: "[height] / 2", xOffset: "10",
                scaleX: "4", scaleY: "1", scaleZ: "3", yaw: "[heading]", pitch: "oops(", altitudeService: altitude,
                useZValue: true, zValueUnitsCode: AltitudeUnitTypeCode.Feet);
        }

        [Fact]
        public void PointLayerGivesModelPlacements()
        {
            using var store = new TempStore();
            var path = WriteTrees(store.Folder);
            using var parser = new ModelsParser(Trees(path));
            var models = parser.GetIndexEnumerator().ToList();

            Assert.Equal(2, models.Count);
            var first = models[0];
            Assert.Equal(Path.Combine(store.Folder, "cube.obj"), first.MeshPath);
            Assert.Equal(new[] { 500110.0, 6, 5760100 }, new[] { first.CenterX, first.CenterY, first.CenterZ });
            Assert.Equal(90, first.Yaw);
            Assert.Equal(0, first.Pitch);
            Assert.Equal(new[] { 4.0, 3, 1 }, new[] { first.ScaleX, first.ScaleY, first.ScaleZ });
            Assert.Equal(2, models[1].CenterY);
            Assert.Equal("1", first.PredictableItemUID);
            Assert.Equal(12.0, first.Classification.Single().Features.Single().Attributes["height"]);
            Assert.Equal(0.3048, LengthUnitsCoefficients.Coefficients[AltitudeUnitTypeCode.Feet]);
        }

        public class Globe
        {
            public Coordinates CoordServices { get; } = new Coordinates();
            public Ground Terrain { get; } = new Ground();
        }

        public class Coordinates
        {
            public object SourceCoordinateSystem { get; set; }
            public string CreateCoordinateSystem(string wkt) => wkt;
        }

        public class Ground
        {
            public Height GetGroundHeightInfo(double x, double y, int accuracy, bool waitForData) => new Height { Position = new Point { Altitude = (x - 500000) / 10 } };
        }

        public class Height
        {
            public Point Position { get; set; }
        }

        public class Point
        {
            public double Altitude { get; set; }
            public int AltitudeType { get; private set; }
            public void ChangeAltitudeType(int type) => AltitudeType = type;
        }

        [Fact]
        public void TerrainAltitudeComesFromTheGlobeHost()
        {
            var globe = new Globe();
            var utm = new Projection(32633);
            Assert.Equal(11, new TEAltitudeService(globe).GetPointAltitude(utm, 500110, 5760100));
            Assert.Same(utm.WKT, globe.CoordServices.SourceCoordinateSystem);
            Assert.Equal(0, new TEAltitudeService(null).GetPointAltitude(utm, 500110, 5760100));

            using var store = new TempStore();
            using var parser = new ModelsParser(Trees(WriteTrees(store.Folder), new TEAltitudeService(globe)));
            Assert.Equal(6 + 11, parser.GetIndexEnumerator().First().CenterY);
        }

        [Fact]
        public void ModelsLayerUploadsModelsFootprintsAndPyramid()
        {
            using var store = new TempStore();
            var path = WriteTrees(store.Folder);
            var project = store.CreateProject();
            var writer = new MeshAndIndexDbWriter(store.Driver, project);
            var settings = Loader3DSettings.Defaults();
            using (var builder = new XplBuilder(settings))
            using (var merger = new XplMerger(settings))
            {
                new UploadModelsTo3DML(store.Driver, builder, merger, project, writer, new[] { Trees(path) }, null) { BestResolution = 0.5, WorstResolution = 100 }.Execute();
            }

            var indexes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().ToList();
            var models = indexes.Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(2, models.Count);
            Assert.All(models, m => Assert.Equal("Models_0", m.Index.PredictableLayerUID));
            Assert.All(models, m => Assert.NotNull(m.Mesh.Data));
            // The model is 2 m east, 3 m up and 4 m north, scaled 4, 3 and 1 and turned 90 degrees:
            // 4 m east and 8 m north.
            var turned = models.Single(m => m.Index.PredictableItemUID == "1").Index;
            Assert.Equal(4, turned.MaxX - turned.MinX, 6);
            Assert.Equal(8, turned.MaxZ - turned.MinZ, 6);
            Assert.Contains(indexes, i => i.Index.Source == MeshSource.Merged && i.Mesh.Data != null);

            var layer = store.Repository.GetProjectFeatureLayers(project.Id).Single();
            Assert.Equal("trees", layer.Name);
            var footprints = new FeatureDbReader(store.Driver).GetFeatures(layer).OrderBy(f => f.MinX).ToList();
            Assert.Equal(2, footprints.Count);
            Assert.Equal(500108, footprints[0].MinX, 6);
            Assert.Equal(500112, footprints[0].MaxX, 6);
            Assert.Equal(5760096, footprints[0].MinY, 6);
            Assert.Equal(6.0, footprints[0].Attributes[ModelsParser.MODEL_MINZ]);
            Assert.Equal(15.0, footprints[0].Attributes[ModelsParser.MODEL_MAXZ]);
        }
    }
}
