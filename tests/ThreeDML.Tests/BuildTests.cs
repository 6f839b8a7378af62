using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.IO;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// Execute turns TargetFile into TempTargetFile while it builds: the store ends up here.
        /// </summary>
        internal static string Target(TempStore store) => Path.Combine(store.Folder, "city.elmerio");

        internal static Create3DML CityBuild(TempStore store, bool models = true)
        {
            var create = new Create3DML
            {
                TargetFile = Target(store),
                TempTargetFile = Path.Combine(store.Folder, "city.tmp.elmerio"),
                Projection = store.Projection,
                ProjectName = "city",
                BestResolution = 0.1,
                WorstResolution = 1000,
            };
            create.MeshLayerSources.Add(new DataSourceMesh(MeshPipeline.WriteAcuteExport(store.Folder), "mesh", null));
            create.ClassificationLayerSources.Add(new DataSourceClassification("parcels", ClassificationData.WriteParcels(store.Folder), null));
            if (models)
            {
                create.ModelsLayersSources.Add(ModelsTests.Trees(ModelsTests.WriteTrees(store.Folder)));
            }
            return create;
        }

        [Fact]
        public void ExecuteIsRefusedWithoutALicence()
        {
            using var store = new TempStore();
            var create = CityBuild(store, models: false);
            Assert.Throws<Licensing.Licensing.LicenseException>(() => create.Execute());
            Assert.False(File.Exists(create.TargetFile));

            var extract = new Extract3DML(store.Driver, DbDriver.SQLite(Path.Combine(store.Folder, "part.elmerio")), new Box2D { MaxX = 1, MaxY = 1 });
            Assert.Throws<CmnUtils.LicenseException>(() => extract.Execute());
            Assert.False(File.Exists(Path.Combine(store.Folder, "part.elmerio")));
        }

        [Fact]
        public void StoreIsBuiltFromMeshClassificationAndModelsSources()
        {
            using var store = new TempStore();
            var create = CityBuild(store);
            var started = new List<string>();
            create.SynchronizationToken.OnReportProgress += (step, count) =>
            {
                if (step == SynchronizationToken.Progress.ProcessStarted)
                    started.Add(create.SynchronizationToken.BuildProgressStatus.CurrentProcessName);
            };
            var project = LicensedSteps.Create(create);

            Assert.Equal(Project3DMLState.Ready, project.State);
            Assert.True(File.Exists(Target(store)));
            Assert.False(File.Exists(create.TempTargetFile));
            string Format(string format, DataSourceBase source, string title) => string.Format(format, title, source.Path);
            Assert.Equal(new[]
            {
                Format(Properties.Strings.BuildProgressAggregator_ClassificationLayerProcessing, create.ClassificationLayerSources[0], "parcels"),
                Format(Properties.Strings.BuildProgressAggregator_MeshLayerProcessing, create.MeshLayerSources[0], "mesh"),
                Format(Properties.Strings.BuildProgressAggregator_MeshLayerAdjusting, create.MeshLayerSources[0], "mesh"),
                Format(Properties.Strings.BuildProgressAggregator_ModelsLayerProcessing, create.ModelsLayersSources[0], "trees"),
                Properties.Strings.BuildProgressAggregator_ModelsLayerMergingEstimate,
                Properties.Strings.BuildProgressAggregator_ModelsLayerMerging,
                Properties.Strings.BuildProgressAggregator_PreapareIndexBuild,
            }, started.Take(7));

            var result = DbDriver.SQLite(Target(store));
            var layers = new Project3DMLRepository(result).GetProjectFeatureLayers(project.Id).Select(l => l.Name).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(new[] { "Unclassified", "parcels", "trees" }, layers);
            var originals = new MeshAndIndexDbReader(result, project).GetIndexAndMesh().Count(i => i.Index.Source == MeshSource.Original);
            Assert.Equal(6 + 2, originals);
            System.Data.SQLite.SQLiteConnection.ClearAllPools();

            // The same settings resume (the project is done); changed ones are refused unless the
            // hash is ignored.
            Create3DML Again(double bestResolution)
            {
                var again = new Create3DML { TargetFile = Target(store), Projection = create.Projection, ProjectName = "city", BestResolution = bestResolution, WorstResolution = 1000 };
                again.MeshLayerSources.Add(create.MeshLayerSources[0]);
                again.ClassificationLayerSources.Add(create.ClassificationLayerSources[0]);
                again.ModelsLayersSources.Add(create.ModelsLayersSources[0]);
                return again;
            }
            Assert.Equal(project.Guid, LicensedSteps.Create(Again(0.1)).Guid);
            var changed = Again(0.25);
            Assert.Equal(Properties.Strings.Create3DML_InvalidCheckSum, Assert.Throws<Exception>(() => LicensedSteps.Create(changed)).Message);
            try
            {
                Configuration3DML.Instance.Resume_IgnoreHash = true;
                Assert.Equal(Project3DMLState.Ready, LicensedSteps.Create(changed).State);
            }
            finally
            {
                Configuration3DML.Instance.Resume_IgnoreHash = false;
            }
        }

        [Fact]
        public void SettingsThatCanNotBuildAreRefused()
        {
            using var store = new TempStore();
            var create = CityBuild(store, models: false);
            create.BestResolution = 10;
            create.WorstResolution = 5;
            Assert.Equal(Properties.Strings.Create3DML_InvalidResolutionValues, Assert.Throws<Exception>(() => LicensedSteps.Create(create)).Message);

            create.BestResolution = 0.1;
            create.WorstResolution = 1000;
            create.PreviewMode = true;
            Assert.Throws<NotSupportedException>(() => LicensedSteps.Create(create));
        }

        [Fact]
        public void CancelledBuildStopsBetweenSteps()
        {
            using var store = new TempStore();
            var create = CityBuild(store);
            create.SynchronizationToken.OnReportProgress += (step, count) =>
            {
                if (step == SynchronizationToken.Progress.ProcessStarted && create.SynchronizationToken.BuildProgressStatus.CurrentProcessIndex == 2)
                    create.SynchronizationToken.CancelationRequested = true;
            };
            var project = LicensedSteps.Create(create);
            Assert.Equal(Project3DMLState.Created, project.State);
            var result = DbDriver.SQLite(Target(store));
            Assert.Equal(new[] { "parcels" }, new Project3DMLRepository(result).GetProjectFeatureLayers(project.Id).Select(l => l.Name));
            Assert.Equal(0, new MiniTreeDbReader(result, project).GetMiniTreeCount());
        }

        [Fact]
        public void AreaIsExtractedIntoAnotherStore()
        {
            using var store = new TempStore();
            var create = CityBuild(store, models: false);
            var source = LicensedSteps.Create(create);
            var sourceDriver = DbDriver.SQLite(Target(store));
            var targetPath = Path.Combine(store.Folder, "part.elmerio");
            var area = new Box2D { MinX = 499900, MinY = 5759900, MaxX = 500100, MaxY = 5760200 };
            var part = LicensedSteps.Extract(new Extract3DML(sourceDriver, DbDriver.SQLite(targetPath), area));

            Assert.Equal(Project3DMLState.Ready, part.State);
            Assert.Equal(500100, part.MaxX);
            Assert.Equal(source.MinX, part.MinX);
            Assert.StartsWith("Extractor ", part.EngineVersion);
            var target = DbDriver.SQLite(targetPath);
            var meshes = new MeshAndIndexDbReader(target, part).GetIndexAndMesh().Where(i => i.Index.Source == MeshSource.Original).ToList();
            Assert.Equal(3, meshes.Count);
            Assert.All(meshes, m => Assert.True(m.Index.MaxX < 500100));
            Assert.True(new MiniTreeDbReader(target, part).GetMiniTreeCount() > 0);
            Assert.NotEqual(-1, part.StartMeshIndexId);
            var layer = new Project3DMLRepository(target).GetProjectFeatureLayers(part.Id).Single(l => l.Name == "parcels");
            Assert.Equal(new[] { "city" }, new FeatureDbReader(target).GetFeatures(layer).Select(f => f.Attributes["owner"]));
        }

        [Fact]
        public void ProjectFileGivesItsSettingsAndTheExtentOfItsSources()
        {
            using var store = new TempStore();
            var utm = new Projection(32633).WKT;
            var wgs84 = new Projection(4326).WKT;
            var mesh = MeshPipeline.WriteAcuteExport(store.Folder);
            var trees = ModelsTests.WriteTrees(store.Folder);
            string Source(string type, string path) => $"<Source><Type>{type}</Type><SourcePath>{path}</SourcePath><Projection><WKT>{System.Security.SecurityElement.Escape(utm)}</WKT></Projection></Source>";
            var file = Path.Combine(store.Folder, "city.3dmp");
            File.WriteAllText(file, "<Project3DMP xmlns=\"http://www.skylineglobe.com/schema-elmerio\"><Projection><WKT>" + System.Security.SecurityElement.Escape(wgs84) +
                "</WKT></Projection><Tags>city;3d</Tags><Description>Old town</Description><OutputPath>/data/city.elmerio</OutputPath><Sources>" +
                Source("Mesh", mesh) + Source("Models", trees) + Source("Classification", Path.Combine(store.Folder, "missing.shp")) + "</Sources></Project3DMP>");

            var project = new Project3DMP(file);
            Assert.Equal(4326, project.Projection.GetAuthorityCode());
            Assert.Equal("city;3d", project.Tags);
            Assert.Equal("Old town", project.Description);
            Assert.Equal("/data/city.elmerio", project.OutputPath);
            var bbox = project.GetBBox();
            Assert.Equal(15.0, bbox[0], 3);
            Assert.Equal(51.99, bbox[1], 2);
            Assert.True(bbox[2] > 15.004 && bbox[2] < 15.005);
            Assert.True(bbox[3] > bbox[1] && bbox[3] < 51.993);

            // A built store's extent is east and north (its up axis is Y), and it joins the export's.
            var built = MeshPipeline.Build(store.Path, new[] { new DataSourceMesh(mesh, "city", null) }, store.Projection, 1);
            string Utm(params string[] sources)
            {
                File.WriteAllText(file, "<Project3DMP xmlns=\"http://www.skylineglobe.com/schema-elmerio\"><Projection><WKT>" + System.Security.SecurityElement.Escape(utm) +
                    "</WKT></Projection><Sources>" + string.Concat(sources) + "</Sources></Project3DMP>");
                return file;
            }
            Assert.Equal(new[] { built.MinX, built.MinZ, built.MaxX, built.MaxZ }, new Project3DMP(Utm(Source("Mesh", store.Path))).GetBBox());
            var export = Acute.MeshHelper.GenerateMeshParser(mesh).GetBBox();
            Assert.True(export[0] < built.MinX && export[5] > built.MaxZ);
            Assert.Equal(new[] { export[0], export[2], export[3], export[5] }, new Project3DMP(Utm(Source("Mesh", store.Path), Source("Mesh", mesh))).GetBBox());
        }
    }
}
