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
            // The cube model spans x -1 to 1, y 0 to 3 and z -2 to 2: 2 × 3 × 4 m.
            File.WriteAllLines(Path.Combine(folder, "cube.obj"), new[] { "v -1 0 -2", "v 1 0 -2", "v 1 3 2", "v -1 3 2" });
            return path;
        }

        internal static DataSourceModels Trees(string path, IAltitudeService altitude = null)
        {
            // Row 1 gets altitude 12 / 2 = 6 and east 500100 + 10. The pitch expression does not
            // parse.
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
            // CenterY is the height: the [height] / 2 offset of 6.
            Assert.Equal(new[] { 500110.0, 6, 5760100 }, new[] { first.CenterX, first.CenterY, first.CenterZ });
            Assert.Equal(90, first.Yaw);
            // A pitch expression that fails to parse gives 0.
            Assert.Equal(0, first.Pitch);
            // scaleZ 3 comes back in ScaleY because the index's Y is up.
            Assert.Equal(new[] { 4.0, 3, 1 }, new[] { first.ScaleX, first.ScaleY, first.ScaleZ });
            // Row 2 gets altitude 4 / 2 = 2.
            Assert.Equal(2, models[1].CenterY);
            Assert.Equal("1", first.PredictableItemUID);
            Assert.Equal(12.0, first.Classification.Single().Features.Single().Attributes["height"]);
            Assert.Equal(0.3048, LengthUnitsCoefficients.Coefficients[AltitudeUnitTypeCode.Feet]);

            // Plain numbers are read the same way whatever the process's culture.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so reading "1.5" with the current culture would
            // go wrong.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                using var german = new ModelsParser(new DataSourceModels("trees", path, model: "[model]", scaleX: "1.5"));
                Assert.Equal(1.5, german.GetIndexEnumerator().First().ScaleX);
            }
            finally
            {
                // The culture is restored in finally so that later tests keep their own.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// A minimal host: its terrain height is (x - 500000) / 10, so x = 500110 gives 11.
        /// </summary>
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
            // The terrain is sampled at the given x: (500110 - 500000) / 10 = 11.
            Assert.Equal(11, new TEAltitudeService(globe).GetPointAltitude(utm, 500110, 5760100));
            Assert.Same(utm.WKT, globe.CoordServices.SourceCoordinateSystem);
            // With no host, the altitude is 0.
            Assert.Equal(0, new TEAltitudeService(null).GetPointAltitude(utm, 500110, 5760100));

            using var store = new TempStore();
            using var parser = new ModelsParser(Trees(WriteTrees(store.Folder), new TEAltitudeService(globe)));
            // The terrain is sampled after the 10 m east offset, at 500110, and the [height] / 2
            // offset of 6 is added.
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
                // The resolution range is given directly because no LOD tree supplies it.
                new UploadModelsTo3DML(store.Driver, builder, merger, project, writer, new[] { Trees(path) }, null) { BestResolution = 0.5, WorstResolution = 100 }.Execute();
            }

            var indexes = new MeshAndIndexDbReader(store.Driver, project).GetIndexAndMesh().ToList();
            var models = indexes.Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(2, models.Count);
            // Layer UIDs are numbered by source, and this is the first.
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
            // The footprint is the turned model's 4 m east and 8 m north about 500110, 5760100:
            // 500108 to 500112, and from 5760100 - 4.
            Assert.Equal(500108, footprints[0].MinX, 6);
            Assert.Equal(500112, footprints[0].MaxX, 6);
            Assert.Equal(5760096, footprints[0].MinY, 6);
            // Heights run from the altitude 6 to 6 + 3 × 3.
            Assert.Equal(6.0, footprints[0].Attributes[ModelsParser.MODEL_MINZ]);
            Assert.Equal(15.0, footprints[0].Attributes[ModelsParser.MODEL_MAXZ]);
        }

        [Fact]
        public void IfcProductsAndFbxModelsArePlacedOnePerNode()
        {
            using var store = new TempStore();
            // A site placed 5 m east, and three products placed from it, each with its own two corners.
            var products = new[] { ("IFCWALL", 0, 0, "10.,0.5,3."), ("IFCWALL", 20, 0, "0.5,8.,3."), ("IFCSLAB", 0, 20, "6.,4.,0.25") };
            var ifc = Path.Combine(store.Folder, "house.ifc");
            File.WriteAllLines(ifc, new[]
            {
                "ISO-10303-21;", "DATA;", "#1= IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#2,$);", "#2= IFCAXIS2PLACEMENT3D(#3,$,$);",
                "#3= IFCCARTESIANPOINT((0.,0.,0.));", "#4= IFCCARTESIANPOINT((5.,0.,0.));", "#5= IFCAXIS2PLACEMENT3D(#4,$,$);",
                "#10= IFCSITE('0aaaaaaaaaaaaaaaaaaaaa',$,'Site',$,$,#11,$,$,.ELEMENT.,(52,30,0,0),(13,24,0,0),34.,$,$);", "#11= IFCLOCALPLACEMENT($,#5);",
            }.Concat(products.SelectMany((p, k) =>
            {
                // Each product's entities start at 100, 200 or 300, so their ids never clash.
                int b = 100 * (k + 1);
                return new[]
                {
                    $"#{b}= {p.Item1}('{k}bbbbbbbbbbbbbbbbbbbbb',$,'Part {k}',$,$,#{b + 1},#{b + 2},$);", $"#{b + 1}= IFCLOCALPLACEMENT(#11,#{b + 3});",
                    $"#{b + 3}= IFCAXIS2PLACEMENT3D(#{b + 4},$,$);", $"#{b + 4}= IFCCARTESIANPOINT(({p.Item2}.,{p.Item3}.,0.));",
                    $"#{b + 2}= IFCPRODUCTDEFINITIONSHAPE($,$,(#{b + 5}));", $"#{b + 5}= IFCSHAPEREPRESENTATION(#1,'Body','Brep',(#{b + 6}));",
                    $"#{b + 6}= IFCPOLYLOOP((#3,#{b + 7}));", $"#{b + 7}= IFCCARTESIANPOINT(({p.Item4}));",
                };
            })).Concat(new[] { "ENDSEC;", "END-ISO-10303-21;" }));
            var fbx = Path.Combine(store.Folder, "tower.fbx");
            var corners = new[] { "0,0,0,2,4,2", "0,0,0,1,1,1", "5,0,5,9,2,6" };
            // Geometry 1k is connected to Model 2k. Each geometry's six numbers are two corners.
            File.WriteAllText(fbx, "; FBX 7.4.0 project file\nObjects:  {\n" +
                string.Concat(corners.Select((c, k) => $"\tGeometry: 1{k}, \"Geometry::\", \"Mesh\" {{\n\t\tVertices: *6 {{\n\t\t\ta: {c}\n\t\t}}\n\t}}\n\tModel: 2{k}, \"Model::M{k}\", \"Mesh\" {{\n\t}}\n")) +
                "}\nConnections:  {\n" + string.Concat(corners.Select((c, k) => $"\tC: \"OO\",1{k},2{k}\n")) + "}\n");
            // A Z up COLLADA shed, 4 m east, 10 m north and 3 m high from its origin.
            MeshPipeline.WriteZUpCollada(Path.Combine(store.Folder, "shed.dae"), 0, 0, 0, 4, 10, 3);
            // A point layer that names an FBX node that exists, one that does not, and the shed.
            var nodes = ClassificationData.WriteSpatiaLite(Path.Combine(store.Folder, "nodes.sqlite"),
                "CREATE TABLE nodes (id INTEGER PRIMARY KEY, model TEXT)", "SELECT AddGeometryColumn('nodes', 'geom', 32633, 'POINT', 'XY')",
                "INSERT INTO nodes (model, geom) VALUES ('tower.fbx|2', GeomFromText('POINT(500000 5760100)', 32633)), ('tower.fbx|7', GeomFromText('POINT(500000 5760200)', 32633)), " +
                "('shed.dae', GeomFromText('POINT(500000 5760300)', 32633))");

            LayerPivot site;
            using (var parser = FeatureLayer.FeatureLayerParser.Create(ifc))
                site = parser.GetPivot().Value;
            var create = new Create3DML { TargetFile = BuildTests.Target(store), Projection = store.Projection, ProjectName = "bim", BestResolution = 0.1, WorstResolution = 1000 };
            string Invariant(double? value) => value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            create.ModelsLayersSources.Add(new DataSourceModels("house", ifc, new Projection(4326), "[ModelPath]", xOffset: Invariant(site.X), yOffset: Invariant(site.Y)));
            create.ModelsLayersSources.Add(new DataSourceModels("tower", fbx, store.Projection, "[ModelPath]", xOffset: "500000", yOffset: "5760000"));
            create.ModelsLayersSources.Add(new DataSourceModels("nodes", nodes, store.Projection, "[model]"));
            var project = LicensedSteps.Create(create);

            var result = DbDriver.SQLite(BuildTests.Target(store));
            var indexes = new MeshAndIndexDbReader(result, project).GetIndexAndMesh().Select(i => i.Index).ToList();
            List<Index> Originals(string layer) => indexes.Where(i => i.Source == MeshSource.Original && i.PredictableLayerUID == layer).OrderBy(i => i.PredictableItemUID).ToList();
            double[][] Sizes(string layer) => Originals(layer)
                .Select(i => new[] { i.MaxX - i.MinX, i.MaxY - i.MinY, i.MaxZ - i.MinZ }.Select(v => System.Math.Round(v, 6)).ToArray()).ToArray();
            // IFC is Z up: a product's height is its third coordinate. The site has no shape of its own.
            Assert.Equal(new[] { new[] { 10.0, 3, 0.5 }, new[] { 0.5, 3, 8 }, new[] { 6.0, 0.25, 4 } }, Sizes("Models_0"));
            var walls = Originals("Models_0");
            // The walls keep the 20 m between their placements.
            Assert.Equal(20, walls[1].MinX - walls[0].MinX, 3);
            // FBX sizes come back as the corner differences unchanged, e.g. 9 - 5, 2 - 0, 6 - 5.
            Assert.Equal(new[] { new[] { 2.0, 4, 2 }, new[] { 1.0, 1, 1 }, new[] { 4.0, 2, 1 } }, Sizes("Models_1"));
            // Node |2 is the third FBX geometry at 4, 2, 1, and node |7 gives no row. The Z-up
            // shed is 4 east, 3 high and 10 north.
            Assert.Equal(new[] { new[] { 4.0, 2, 1 }, new[] { 4.0, 3, 10 } }, Sizes("Models_2"));

            var layers = new Project3DMLRepository(result).GetProjectFeatureLayers(project.Id).OrderBy(l => l.Name).ToList();
            // Layers sorted by name are house, nodes and tower.
            Assert.Equal(new[] { 3, 2, 3 }, layers.Select(l => new FeatureDbReader(result).GetFeatures(l).Count(f => f.WKB != null)));
            // The shed reaches north of its point, in its index row and its footprint.
            var shed = Originals("Models_2")[1];
            var footprint = new FeatureDbReader(result).GetFeatures(layers[1]).Single(f => f.MinY > 5760200);
            // The shed reaches from its point 5760300 to 10 m north.
            Assert.Equal(new[] { 5760300.0, 5760310, 5760300, 5760310 }, new[] { shed.MinZ, shed.MaxZ, footprint.MinY, footprint.MaxY }.Select(v => System.Math.Round(v, 6)));
            Assert.Contains(indexes, i => i.Source == MeshSource.Merged);
            // This releases pooled connections, which would otherwise keep the SQLite files open.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
        }
    }
}
