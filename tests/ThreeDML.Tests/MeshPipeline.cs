using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThreeDML.Acute;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.Pyramid;
using UIBase;

namespace ThreeDML.Tests
{
    /// <summary>
    /// Test data and the build steps Create3DML.Execute runs after its licence check.
    /// </summary>
    internal static class MeshPipeline
    {
        /// <summary>
        /// A LOD-tree export in UTM 33N: an index XML and tiles (by default two), each a root over its
        /// leaves (by default two), each node a cube model (OBJ in the first tile, COLLADA in the
        /// others) about its centre.
        /// </summary>
        public static string WriteAcuteExport(string folder, params int[] leavesPerTile)
        {
            if (leavesPerTile.Length == 0)
            {
                leavesPerTile = new[] { 2, 2 };
            }
            var tiles = new List<string>();
            for (int t = 0; t < leavesPerTile.Length; t++)
            {
                var tileFolder = Path.Combine(folder, "Tile_" + t);
                Directory.CreateDirectory(tileFolder);
                string extension = t == 0 ? ".obj" : ".dae";
                double east = t * 200;
                string Node(string name, double x, double y, double radius, string children = "")
                {
                    WriteCube(Path.Combine(tileFolder, name + extension), radius / 2);
                    return FormattableString.Invariant($"<Node><Center x=\"{x}\" y=\"{y}\" z=\"10\"/><Radius>{radius}</Radius><MinRange>{radius * 4}</MinRange><ModelPath>{name}{extension}</ModelPath>{children}</Node>");
                }
                string tree = Node("root", east + 50, 50, 60, Node("a", east + 25, 50, 30) + (leavesPerTile[t] > 1 ? Node("b", east + 75, 50, 30) : ""));
                File.WriteAllText(Path.Combine(tileFolder, "Tile_" + t + ".xml"), $"<LODTreeExport><NumNodes>{1 + leavesPerTile[t]}</NumNodes><Tile>" + tree + "</Tile></LODTreeExport>");
                tiles.Add($"<Tile path=\"Tile_{t}/Tile_{t}.xml\"/>");
            }
            var index = Path.Combine(folder, "LODTreeExport.xml");
            File.WriteAllText(index, "<LODTreeExport><ModelOriginMode>NodeCenter</ModelOriginMode><SRS>EPSG:32633</SRS><Local x=\"500000\" y=\"5760000\" z=\"0\"/>" + string.Concat(tiles) + "</LODTreeExport>");
            return index;
        }

        private static void WriteCube(string path, double half)
        {
            var corners = from x in new[] { -half, half } from y in new[] { -half, half } from z in new[] { -half, half } select new[] { x, y, z };
            if (path.EndsWith(".obj"))
            {
                File.WriteAllLines(path, corners.Select(c => string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", c[0], c[1], c[2])).Append("f 1 2 4 3"));
            }
            else
            {
                WriteZUpCollada(path, corners.SelectMany(c => new[] { c[0], c[2], c[1] }).ToArray());
            }
        }

        /// <summary>
        /// A COLLADA model that is Z up, as COLLADA files often are: the height is the file's Z, and its
        /// Y is north. The positions are x, y, z triples in the file's axes.
        /// </summary>
        internal static void WriteZUpCollada(string path, params double[] positions)
        {
            var values = string.Join(" ", positions.Select(v => v.ToString(CultureInfo.InvariantCulture)));
            File.WriteAllText(path, "<COLLADA><asset><up_axis>Z_UP</up_axis></asset><library_geometries><geometry><mesh><source id=\"model-positions\"><float_array id=\"model-positions-array\" count=\"" +
                positions.Length + "\">" + values + "</float_array></source></mesh></geometry></library_geometries></COLLADA>");
        }

        /// <summary>
        /// Create3DML.Execute's steps after the licence check for classification and mesh sources: the
        /// project, the classification layers, the mesh upload with XplBuilder and XplMerger (and the
        /// unclassified layer when some of a mesh is not classified), the mini-trees, the finished project.
        /// A preview build converts meshes with XplBuilderPreview into one tree per source.
        /// </summary>
        public static Project3DML Build(string target, IList<DataSourceMesh> sources, Projection projection, int buildAlgorithm, SynchronizationToken token = null, double bestResolution = 0.05, IList<DataSourceClassification> classifications = null, bool preview = false)
        {
            token ??= new SynchronizationToken();
            var dbDriver = DbDriver.SQLite(target);
            var repository = new Project3DMLRepository(dbDriver);
            var project = repository.GetProjects().FirstOrDefault()
                ?? repository.CreateOrUpdate(new Project3DML { Name = "mesh", Projection = projection, WKTFull = projection.GetFullWKT() });
            project.MaxBestResolution = bestResolution;
            if (project.State == Project3DMLState.Ready)
            {
                return project;
            }

            if (classifications != null)
            {
                new UploadFeatureLayersTo3DML(dbDriver, project, classifications, token).Execute();
            }

            var writer = new MeshAndIndexDbWriter(dbDriver, project, token) { TransactionPerMesh = !preview };
            var settings = Loader3DSettings.Defaults();
            settings.DuplicateFaces = false;
            using (IXplBuilder builder = preview ? new XplBuilderPreview() : new XplBuilder(settings))
            using (var merger = new XplMerger(settings))
            {
                new UploadAcuteTo3DML(dbDriver, builder, merger, project, writer, sources, token) { BuildAlgorithm = preview ? AcuteBuildAlgorithm.Optimal : buildAlgorithm }.Execute();
                if (builder is XplBuilder xplBuilder && xplBuilder.UncategorizedPolygons > 0)
                {
                    var unclassified = repository.CreateOrUpdate(new Project3DMLFeatureLayer(project.Id) { Name = "Unclassified", PredictableLayerUID = "Unclassified", Index = -1L });
                    repository.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition { FeatureLayer = unclassified, GeometryType = GeometryType.Polygon, Srid = repository.GetOrCreateSRS(project.Projection) });
                    repository.CreateSpatialIndex(unclassified);
                }
            }
            if (token.CancelationRequested)
            {
                return project;
            }

            project.StartMeshIndexId = new MiniTreeBuilder(new MeshAndIndexDbReader(dbDriver, project), writer, new MiniTreeDbWriter(dbDriver, project, null), token).BuildMiniTree();
            var resolutions = repository.GetProjectResolutionRange(project);
            project.BestResolution = resolutions[0];
            project.WorstResolution = resolutions[1];
            var bbox = repository.GetProjectBBox(project, true);
            project.MinX = bbox[0]; project.MaxX = bbox[1]; project.MinY = bbox[2]; project.MaxY = bbox[3]; project.MinZ = bbox[4]; project.MaxZ = bbox[5];
            project.State = Project3DMLState.Ready;
            return repository.CreateOrUpdate(project);
        }
    }
}
