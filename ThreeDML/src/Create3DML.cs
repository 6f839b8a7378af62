using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ThreeDML.Acute;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.Models;
using ThreeDML.Pyramid;
using UIBase;
using log4net;
using static ThreeDML.Licensing.Licensing;

namespace ThreeDML
{
    /// <summary>
    /// Builds or resumes the one 3DML project in a SQLite file from classification, mesh and model
    /// sources. A cancelled build returns a project that is not Ready.
    /// </summary>
    public class Create3DML : AsyncTask<Project3DML>
    {
        private static readonly ILog _log = Logger.CreateLoggerForCurrentClass();
        private string _TargetFile;

        public string TargetFile
        {
            get
            {
                return _TargetFile;
            }
            set
            {
                _TargetFile = value;
            }
        }

        /// <summary>
        /// Properties marked ObjectHash make up the project checksum. A resumed build must give the
        /// same values, or GetOrCreateProject throws.
        /// </summary>
        [ObjectHash("Projection")]
        public Projection Projection { get; set; }

        public string ProjectName { get; set; }

        public string Description { get; set; }

        public string Tags { get; set; }

        [ObjectHash("MeshLayerSources")]
        public IList<DataSourceMesh> MeshLayerSources { get; set; }

        [ObjectHash("ClassificationLayerSources")]
        public IList<DataSourceClassification> ClassificationLayerSources { get; set; }

        [ObjectHash("ModelsLayersSources")]
        public IList<DataSourceModels> ModelsLayersSources { get; set; }

        public string UnclassifiedLayerName { get; set; }

        [ObjectHash("BestResolution")]
        public double BestResolution { get; set; }

        [ObjectHash("WorstResolution")]
        public double WorstResolution { get; set; }

        [ObjectHash("ImageQuality")]
        public int ImageQuality { get; set; }

        public bool PreviewMode { get; set; }

        /// <summary>
        /// When this is set and differs from TargetFile, the build writes here and copies the
        /// result to TargetFile at the end.
        /// </summary>
        public string TempTargetFile { get; set; }

        public Create3DML() : base(null)
        {
            MeshLayerSources = new List<DataSourceMesh>();
            ClassificationLayerSources = new List<DataSourceClassification>();
            ModelsLayersSources = new List<DataSourceModels>();
            Projection = Projection.Unknown;
            Description = string.Empty;
            ProjectName = string.Empty;
            PreviewMode = false;
            BestResolution = Configuration3DML.Instance.QuadTree_DefaultBestResolution;
            WorstResolution = double.MaxValue;
            UnclassifiedLayerName = Properties.Strings.Create3DML_UnclassifiedLayer;
        }

        /// <summary>
        /// Returns null when no parser can be made for the path or when reading it throws.
        /// </summary>
        public static Projection GetMeshProjection(string MeshPath)
        {
            try
            {
                IHirarchialMeshParser parser = MeshHelper.GenerateMeshParser(MeshPath);
                if (parser != null)
                {
                    return parser.GetProjection();
                }
            }
            catch
            {
            }
            return null;
        }

        public override Project3DML Execute()
        {
            bool processIsLisenced_NoCheckK = false;
            // The variable holds a mutex handle as a decimal number. If that mutex can be taken
            // within 1 ms, CheckLicense is skipped and the initializing application code is set.
            string mutexID = Environment.GetEnvironmentVariable(@"{F64414C3-6E8F-479A-8C66-E7EB2DCFA92A}");
            if (mutexID != null)
            {
                using Mutex LicenceMutex = new();
                LicenceMutex.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(new IntPtr(long.Parse(mutexID, CultureInfo.InvariantCulture)), false);
                if (LicenceMutex.WaitOne(1))
                {
                    processIsLisenced_NoCheckK = true;
                    ThreeDML.Terra3DMLInitialize.InitializingAppCode = Terra3DMLInitialize.eInitializingApplication.PM;
                }

                LicenceMutex.ReleaseMutex();
            }

            if (!processIsLisenced_NoCheckK)
            {
                CheckLicense();
            }

            // The configured worst resolution wins unless it is left at double.MaxValue.
            WorstResolution = Configuration3DML.Instance.QuadTree_WorstResolution != double.MaxValue
                                  ? Configuration3DML.Instance.QuadTree_WorstResolution
                                  : WorstResolution;
            // Clamped to the range 30 to 100. The clamp runs before the checksum is taken, so 10
            // and 30 hash alike.
            ImageQuality = Math.Min(Math.Max(30, ImageQuality), 100);

            // Kept so that a cache file, if one is used, can be copied back at the end.
            var originalTargetFile = TargetFile;

            // Must run before the database is opened, because it may switch TargetFile to the
            // cache path.
            CopyExisting3DMLtoCache();

            // Create/Open Storage
            var dbDriver = DbDriver.SQLite(TargetFile);
            var dbWriter = new Project3DMLRepository(dbDriver);

            // Preview takes exactly one mesh source and no classification source.
            if (PreviewMode && (MeshLayerSources.Count != 1 || ClassificationLayerSources.Count != 0))
            {
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.Create3DML_InvalidPreviewParameters));
            }

            // WorstResolution must be strictly greater than BestResolution; equal values throw.
            if (WorstResolution < 0 || BestResolution < 0 || WorstResolution <= BestResolution)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.Create3DML_InvalidResolutionValues));
            }

            // Registers every step before any of them runs. The uploads below then move through
            // the steps in the same order: classifications, meshes, models, then the mini-tree.
            InitProgress();

            Project3DML project = GetOrCreateProject(dbWriter);
            project.MaxBestResolution = BestResolution;

            // A project that is already Ready is returned without being rebuilt.
            if (project.State == Project3DMLState.Ready)
            {
                return project;
            }

            // Add classifications
            if (ClassificationLayerSources.Count > 0 && !SynchronizationToken.CancelationRequested)
            {
                UploadClassificationSources(dbDriver, project);
            }

            if (MeshLayerSources.Count > 0 && !SynchronizationToken.CancelationRequested)
            {
                UploadMeshSources(dbDriver, dbWriter, project);
            }

            if (ModelsLayersSources.Count > 0 && !SynchronizationToken.CancelationRequested)
            {
                UploadModelSources(dbDriver, project);
            }

            // A cancelled build skips the mini-tree and FinalizeProject, so the project is never
            // set to Ready.
            if (!SynchronizationToken.CancelationRequested)
            {
                // Generate mini-tree
                BuildMiniTree(dbDriver, project);
                FinalizeProject(dbWriter, project);
            }

            // Collecting and running finalizers before the copy lets objects still holding the
            // database file release it. The sleep adds a short wait.
            GC.Collect(2, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();

            Thread.Sleep(200);
            if (originalTargetFile != TargetFile)
            {
                _log.InfoSL("Start copying output file...");
                try
                {
                    // One retry follows after 500 ms.
                    File.Copy(TargetFile, originalTargetFile, overwrite: true);
                }
                catch (Exception ex)
                {
                    _log.Error(Properties.Strings.Cache3DML_CopyFromCacheTry1Error1 + " (" + TargetFile + ") " + Properties.Strings.Cache3DML_CopyFromCacheTry1Error2 + " (" + originalTargetFile + ")", ex);

                    Thread.Sleep(500);
                    _log.Error(Properties.Strings.Cache3DML_CopyFromCacheRetry);
                    try
                    {
                        File.Copy(TargetFile, originalTargetFile, overwrite: true);
                    }
                    catch (Exception ex1)
                    {
                        _log.Error(Properties.Strings.Cache3DML_CopyFromCacheTry2Error, ex1);
                        // The cache file is then the only finished output: it is kept.
                        return project;
                    }
                }

                try
                {
                    // A failed delete is only logged, because the finished copy is already in
                    // place.
                    File.Delete(TargetFile);
                }
                catch (Exception ex)
                {
                    _log.Error(Properties.Strings.Cache3DML_DeleteCacheOnFinishedError + " (" + TargetFile + ")", ex);
                }
            }

            return project;
        }

        private void CopyExisting3DMLtoCache()
        {
            // No cache is used when TempTargetFile is empty or already the target.
            if (string.IsNullOrEmpty(TempTargetFile) || TargetFile == TempTargetFile)
            {
                return;
            }
            try
            {
                if (File.Exists(TargetFile))
                {
                    // File.Copy without overwrite throws if the cache file already exists. The
                    // build then stays on TargetFile.
                    File.Copy(TargetFile, TempTargetFile);
                }
                // Set even when there is no file to copy, so that a new build is written to the
                // cache.
                TargetFile = TempTargetFile;
            }
            catch (Exception ex)
            {
                _log.Error(Properties.Strings.Cache3DML_CopyToTempOnResumeError, ex);
            }
        }

        private bool CanWriteFile(string filename)
        {
            if (File.Exists(filename))
            {
                try
                {
                    if ((File.GetAttributes(filename) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                    {
                        File.OpenWrite(filename).Dispose();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// The native library is closed on every path, both before throwing and before returning.
        /// </summary>
        private void CheckLicense()
        {
            Random r = new Random();
            int[] request = Enumerable.Repeat(0, 32).Select(i => r.Next()).ToArray();
            var clone = (int[])request.Clone();
            L4CBWrapper.NativeMethods.InitTE(clone, null);
            var extendedLicense = clone[9] == request[9] ? 2 : 1;
            var checksum = clone.Take(7).Select((c, i) => (byte)c ^ (byte)request[i]).Sum();
            if (checksum >= 1 && checksum <= 3)
            {
                if (extendedLicense == 2 && (ClassificationLayerSources.Count > 0 || MeshLayerSources.Count > 0))
                {
                    L4CBWrapper.NativeMethods.Close();
                    throw new LicenseException(LicenseException.ProductType.CesiumJs3DML);
                }
            }
            else
            {
                L4CBWrapper.NativeMethods.Close();
                throw new LicenseException(LicenseException.ProductType.Terra3D);
            }

            L4CBWrapper.NativeMethods.Close();
        }

        private static void FinalizeProject(Project3DMLRepository dbWriter, Project3DML project)
        {
            var resolutionRange = dbWriter.GetProjectResolutionRange(project);
            // resolutionRange holds the best resolution, then the worst. bbox holds min/max pairs
            // in X, Y, Z order.
            project.BestResolution = resolutionRange[0];
            project.WorstResolution = resolutionRange[1];
            var bbox = dbWriter.GetProjectBBox(project, true);
            project.MinX = bbox[0];
            project.MaxX = bbox[1];
            project.MinY = bbox[2];
            project.MaxY = bbox[3];
            project.MinZ = bbox[4];
            project.MaxZ = bbox[5];
            // Ready is set last, so a project stored as Ready already has its resolutions and
            // bounds.
            project.State = Project3DMLState.Ready;
            dbWriter.CreateOrUpdate(project);
        }

        private void BuildMiniTree(DbDriver dbDriver, Project3DML project)
        {
            var dbMeshAndIndexWriter = new MeshAndIndexDbWriter(dbDriver, project, SynchronizationToken);
            var dbMeshAndIndexReader = new MeshAndIndexDbReader(dbDriver, project);
            var dbMinitreeWriter = new MiniTreeDbWriter(dbDriver, project, null);
            var builder = new MiniTreeBuilder(dbMeshAndIndexReader, dbMeshAndIndexWriter, dbMinitreeWriter, SynchronizationToken);
            // Stored only when FinalizeProject writes the project.
            project.StartMeshIndexId = builder.BuildMiniTree();
        }

        private void UploadModelSources(DbDriver dbDriver, Project3DML project)
        {
            var mwpWriter = new MeshAndIndexDbWriter(dbDriver, project, SynchronizationToken);

            var loaderSettings = Loader3DSettings.Defaults();
            loaderSettings.ImageQuality = ImageQuality;
            loaderSettings.Size2Cut = Configuration3DML.Instance.CutModels_SizeToCut;
            loaderSettings.CutOverlap = Configuration3DML.Instance.CutModels_CutOverlap;

            using IXplBuilder xplBuilder = new XplBuilder(loaderSettings);
            using var xplMerger = new XplMerger(loaderSettings);
            new UploadModelsTo3DML(dbDriver, xplBuilder, xplMerger, project, mwpWriter, ModelsLayersSources, SynchronizationToken)
            {
                BestResolution = BestResolution,
                WorstResolution = WorstResolution
            }.Execute();
        }

        private void UploadMeshSources(DbDriver dbDriver, Project3DMLRepository dbWriter, Project3DML project)
        {
            var mwpWriter = new MeshAndIndexDbWriter(dbDriver, project, SynchronizationToken)
            {
                TransactionPerMesh = !PreviewMode
            };

            var loaderSettings = Loader3DSettings.Defaults();
            loaderSettings.ImageQuality = ImageQuality;
            loaderSettings.DuplicateFaces = false;
            IXplBuilder xplBuilder = !PreviewMode ? new XplBuilder(loaderSettings) : new XplBuilderPreview();

            // The builder is created outside a using so that either kind is disposed in finally,
            // also when Execute throws.
            try
            {
                using var xplMerger = new XplMerger(loaderSettings);
                var acute3dmlWriter = new UploadAcuteTo3DML(dbDriver, xplBuilder, xplMerger, project, mwpWriter, MeshLayerSources, SynchronizationToken);

                if(PreviewMode)
                {
                    // Preview always uses the Optimal algorithm, whatever the configuration says.
                    acute3dmlWriter.BuildAlgorithm = AcuteBuildAlgorithm.Optimal;
                }

                acute3dmlWriter.Execute();

                // A cancelled upload adds no unclassified layer.
                if (SynchronizationToken.CancelationRequested)
                {
                    return;
                }

                // Only an XplBuilder is checked here. Its uncategorized polygons get one layer
                // named UnclassifiedLayerName, created only when there are any.
                if (xplBuilder is XplBuilder builder && builder.UncategorizedPolygons > 0)
                {
                    var defaultFeatureLayer = new Project3DMLFeatureLayer(project.Id)
                    {
                        Name = UnclassifiedLayerName,
                        PredictableLayerUID = UnclassifiedLayerName,
                        Index = -1L
                    };
                    dbWriter.CreateOrUpdate(defaultFeatureLayer);

                    var srsId = dbWriter.GetOrCreateSRS(project.Projection);
                    dbWriter.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition
                    {
                        FeatureLayer = defaultFeatureLayer,
                        GeometryType = GeometryType.Polygon,
                        Srid = srsId
                    });

                    dbWriter.CreateSpatialIndex(defaultFeatureLayer);
                }
            }
            finally
            {
                xplBuilder?.Dispose();
            }
        }

        private void UploadClassificationSources(DbDriver dbDriver, Project3DML project)
        {
            var uploadFeatureLayer = new UploadFeatureLayersTo3DML(dbDriver, project, ClassificationLayerSources, SynchronizationToken);
            uploadFeatureLayer.Execute();
        }

        #region private methods

        private Project3DML GetOrCreateProject(Project3DMLRepository dbWriter)
        {
            var projects = dbWriter.GetProjects();
            // A file may hold at most one project; more than one throws.
            if (projects.Count() > 1)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.OneProjectInSQLite));
            }

            var project = projects.FirstOrDefault();
            if (project == null)
            {
                // The checksum stores this task's ObjectHash properties, and every resume compares
                // against it.
                project = new Project3DML
                {
                    Name = ProjectName,
                    Projection = Projection,
                    Description = Description ?? string.Empty,
                    State = Project3DMLState.Created,
                    CheckSum = ObjectHash.CalculateHash(this),
                    Tags = Tags ?? string.Empty,
                    WKTFull = Projection.GetFullWKT()
                };
                dbWriter.CreateOrUpdate(project);
            }
            else
            {
                // A changed projection, source list, resolution or image quality makes a resume
                // fail unless Resume_IgnoreHash is set.
                if (project.CheckSum != ObjectHash.CalculateHash(this))
                {
                    if (!Configuration3DML.Instance.Resume_IgnoreHash)
                    {
                        throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.Create3DML_InvalidCheckSum));
                    }
                }
            }

            return project;
        }

        /// <summary>
        /// Steps are registered in the order they run. First each classification layer, then each
        /// mesh source's processing and adjusting (plus per-source merging for algorithm 3), and
        /// each models layer. After those come the shared merge, index preparation, and last the
        /// mini-tree steps.
        /// </summary>
        internal void InitProgress() 
        {
            EnumerableExtentions.ForEach(ClassificationLayerSources, source =>
            {
                using var f = FeatureLayerParser.Create(source.Path, null, source.Tolerance);
                // A feature weighs a thousandth of a mesh node, so 10000 features weigh as much as
                // 10 nodes.
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(string.Format(CultureInfo.CurrentCulture, Properties.Strings.BuildProgressAggregator_ClassificationLayerProcessing, source.Title, source.Path), f.GetFeatureCount(), invariant: 0.001));
            });

            long totalModelsToMerge = 0;
            int acuteBuildAlgorithm = Configuration3DML.Instance.Acute_BuildAlgorithm;
            List<BuildProcess> buildMiniTreeProcesses = new List<BuildProcess>();
            EnumerableExtentions.ForEach(MeshLayerSources, source =>
            {
                var f = MeshHelper.GenerateMeshParser(source.Path);
                f.MaxBestResolution = BestResolution;
                var nodesCount = f.GetNodesCount();
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(string.Format(CultureInfo.CurrentCulture, Properties.Strings.BuildProgressAggregator_MeshLayerProcessing, source.Title, source.Path), nodesCount, 1));
                // Adjusting one tile weighs as much as processing 10 nodes.
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(string.Format(CultureInfo.CurrentCulture, Properties.Strings.BuildProgressAggregator_MeshLayerAdjusting, source.Title, source.Path), f.GetTilesCount(), 10));

                // With algorithm 2, every mesh node goes into the one shared merge registered
                // below.
                if (acuteBuildAlgorithm == 2)
                {
                    totalModelsToMerge += nodesCount;
                }

                if(acuteBuildAlgorithm == 3)
                {
                    // Algorithm 3 merges per source: an estimate step weighing 2, then half the
                    // tile count at 1.3 each.
                    SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.BuildProgressAggregator_ModelsLayerMergingEstimate, 1, invariant: 2));
                    SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.BuildProgressAggregator_ModelsLayerMerging, f.GetTilesCount() / 2, 1.3));
                }

                // Collected here and registered last, since the mini-tree is built after every
                // upload. In preview a node weighs 10; otherwise it weighs 0.002.
                buildMiniTreeProcesses.Add(new BuildProcess(Properties.Strings.BuildProgressAggregator_MiniTreeProcessing, nodesCount, invariant: PreviewMode ? 10 : 0.002));
            });

            EnumerableExtentions.ForEach(ModelsLayersSources, source =>
            {
                using var f = FeatureLayerParser.Create(source.Path);
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(string.Format(CultureInfo.CurrentCulture, Properties.Strings.BuildProgressAggregator_ModelsLayerProcessing, source.Title, source.Path), f.GetFeatureCount(), 1));

                totalModelsToMerge += f.GetFeatureCount();
            });

            if (ModelsLayersSources.Count > 0)
            {
                buildMiniTreeProcesses.Add(new BuildProcess(Properties.Strings.BuildProgressAggregator_MiniTreeProcessing, totalModelsToMerge, invariant: 0.002));
            }

            // The shared merge steps are added only when algorithm 2 or a models layer gives items
            // to merge.
            if (totalModelsToMerge > 0)
            {
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.BuildProgressAggregator_ModelsLayerMergingEstimate, 1, invariant: 2));
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.BuildProgressAggregator_ModelsLayerMerging, totalModelsToMerge, 1.3));
            }

            // Index preparation is a single item weighing 10.
            SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.BuildProgressAggregator_PreapareIndexBuild, 1, 10));

            foreach (var mtp in buildMiniTreeProcesses)
            {
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(mtp);
            }
        }
        #endregion
    }
}
