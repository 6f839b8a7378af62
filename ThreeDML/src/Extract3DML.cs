using System;
using System.Linq;
using System.Reflection;
using CmnUtils;
using ThreeDML.Db;
using ThreeDML.IO;
using ThreeDML.Pyramid;

using L4CBWrapper;

namespace ThreeDML
{
    /// <summary>
    /// Executes the extraction operation given a source project, a target database, and an extraction area
    /// this method does not need to run in a separate thread, because it's only executed in by the extraction command line utility.
    /// </summary>
    public class Extract3DML : AsyncTask<Project3DML>
    {
        #region --[ Properties ] -------------------------

        private Box2D ExtractionArea { get; set; }
        private DbDriver SourceDriver { get; set; }
        private Project3DMLRepository SourceRepository { get; set; }
        private DbDriver TargetDriver { get; set; }
        private Project3DMLRepository TargetRepository { get; set; }

        private Project3DML SourceProject { get; set; }
        private Project3DML TargetProject { get; set; }
        #endregion

        #region --[ Constructor ] -----------------------

        /// <summary>
        /// Create a new Extract3DML class without execute the extraction
        /// the method RunExtraction must be called to start the extraction operation.
        /// </summary>
        /// <param name="source">A instance of a DbDriver used as source of the extraction.</param>
        /// <param name="target">A instance of a DbDriver used as target of the extraction.</param>
        /// <param name="extractionArea">The area to be extracted in the source project.</param>
        /// <param name="project">The source project containing the content to be extracted, if null the method
        /// will try to use the first active project on the source database.</param>
        public Extract3DML(DbDriver source, DbDriver target, Box2D extractionArea, Project3DML project = null,
            SynchronizationToken syncToken = null)
            : base(syncToken)
        {
            this.SourceDriver = source;
            this.TargetDriver = target;
            this.ExtractionArea = extractionArea;
            this.SourceProject = project;
        }

        #endregion

        #region --[ Methods ] ---------------------------
        /// <summary>
        /// Execute the extract3DML task. Check parameters, create target repository
        /// copy the data and rebuild the minitrees to match the new area.
        /// </summary>
        /// <returns>The Project3DML that have been extracted.</returns>
        public override Project3DML Execute()
        {
            // The native check gets a copy of the random request, and execution continues only
            // when the first eight entries, XORed byte by byte with the originals, sum to exactly
            // 1.
            var rnd = new Random();
            var request = Enumerable.Repeat(0, 32).Select(i => rnd.Next()).ToArray();
            int[] licenseActiveDateRand = (int[])request.Clone();
            L4CBWrapper.NativeMethods.InitTE(licenseActiveDateRand, null);
            // Only the low byte of each of the first eight ints is compared. Any other total,
            // including 0 when nothing changed, throws a LicenseException.
            bool isLicensed = Enumerable.Range(0, 8).Select(i => (byte)licenseActiveDateRand[i] ^ (byte)request[i]).Sum() ==
                              1;
            if (!isLicensed)
                throw new LicenseException(default(eExpirationReason));

            // Both repositories are created here rather than in the constructor, so nothing
            // touches either database until Execute runs.
            this.SourceRepository = new Project3DMLRepository(this.SourceDriver);
            this.TargetRepository = new Project3DMLRepository(this.TargetDriver);

            // With no project given, the first project returned by the source is used. If the
            // source has none, First() throws InvalidOperationException.
            if (this.SourceProject == null)
                this.SourceProject = this.SourceRepository.GetProjects().First();

            // Check Source project validity
            if (this.SourceProject.State != Project3DMLState.Ready)
                throw new Exception(Properties.Strings.InvalidProject);

            // The target starts as a clone of the source, so it keeps every project setting except
            // the bounds, engine tag, checksum and state, which stays Created until the copy is done.
            this.TargetProject = this.SourceProject.Clone();
            this.TargetProject.State = Project3DMLState.Created;

            // Refine query area according to the target project
            var targetProjectExtractionArea = this.ExtractionArea.ToBox3D();
            // The bounds are clipped to the intersection with the extraction box. For example,
            // project X 0..100 with area X 40..250 gives target X 40..100. If the two do not
            // overlap, Min ends up greater than Max.
            TargetProject.MaxX = Math.Min(TargetProject.MaxX, targetProjectExtractionArea.MaxX);
            TargetProject.MaxY = Math.Min(TargetProject.MaxY, targetProjectExtractionArea.MaxY);
            TargetProject.MaxZ = Math.Min(TargetProject.MaxZ, targetProjectExtractionArea.MaxZ);
            TargetProject.MinX = Math.Max(TargetProject.MinX, targetProjectExtractionArea.MinX);
            TargetProject.MinY = Math.Max(TargetProject.MinY, targetProjectExtractionArea.MinY);
            TargetProject.MinZ = Math.Max(TargetProject.MinZ, targetProjectExtractionArea.MinZ);

            // The engine tag records this assembly's version, so an extracted copy can be told
            // apart from one built by the engine.
            this.TargetProject.EngineVersion = "Extractor " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Invalidate checksum.
            this.TargetProject.CheckSum = string.Empty;
            // The target row must exist before the mesh and feature copies, because they write
            // under TargetProject and use its Id.
            this.TargetRepository.CreateOrUpdate(this.TargetProject);

            //Initialize the progress for the operation
            InitProgress();

            // Start the mesh tree extraction
            ExtractMeshData();

            // Start the feature layer extraction
            ExtractFeatureData();

            // The copied rows keep their ids: the sequences move past them before the mini trees
            // add rows of their own.
            TargetRepository.ResetSequences(TargetProject);

            // After collecting meshes and features rebuild the mini trees.
            RebuildMiniTree();

            //try to update the project to ready state: resolution range and Ready state are
            // written only when the run was not cancelled.
            if (!SynchronizationToken.CancelationRequested)
            {
                FinalizeProject(TargetRepository, TargetProject);
                TargetProject.State = Project3DMLState.Ready;
                TargetRepository.CreateOrUpdate(TargetProject);
            }

            return this.TargetProject;
        }
        /// <summary>
        /// Calculates min and max resolution of this model
        /// </summary>
        /// <param name="dbWriter"></param>
        /// <param name="project"></param>
        private static void FinalizeProject(Project3DMLRepository dbWriter, Project3DML project)
        {
            // The range comes back as a two-element array: index 0 is the best resolution, index 1
            // the worst.
            var bestAndWorstResolution = dbWriter.GetProjectResolutionRange(project);
            project.BestResolution = bestAndWorstResolution[0];
            project.WorstResolution = bestAndWorstResolution[1];

            project.MinX = project.MinX;
            project.MaxX = project.MaxX;

            project.MinY = project.MinY;
            project.MaxY = project.MaxY;

            project.MinZ = project.MinZ;
            project.MaxZ = project.MaxZ;

            project.State = Project3DMLState.Ready;
            // This persists the resolutions and state in one write.
            dbWriter.CreateOrUpdate(project);
        }
        /// <summary>
        /// Groups all meshes into blocks and build a minitree
        /// </summary>
        private void RebuildMiniTree()
        {
            // A cancelled run leaves the target without any minitrees built.
            if (SynchronizationToken.CancelationRequested)
                return;
            var writerRepository = new MeshAndIndexDbWriter(TargetDriver, TargetProject, SynchronizationToken);
            var reader = new MeshAndIndexDbReader(TargetDriver, TargetProject);
            var miniTreeWriter = new MiniTreeDbWriter(TargetDriver, TargetProject);
            // Existing trees in the target are cleared first, so the rebuild indexes only the
            // meshes copied into this target.
            miniTreeWriter.CleanTrees();
            var miniTreeBuilder = new MiniTreeBuilder(reader, writerRepository, miniTreeWriter, SynchronizationToken);

            // The builder returns the root mesh index id, which the project needs in order to
            // enter the new tree. It is persisted by the later CreateOrUpdate calls.
            TargetProject.StartMeshIndexId = miniTreeBuilder.BuildMiniTree();
        }
        /// <summary>
        /// Perform the extraction of the feature layers, it extract
        /// any feature layer under the extraction area.
        /// </summary>
        private void ExtractFeatureData()
        {
            // Every copied layer table is created with the SRS id of the target project's
            // projection, whatever SRID the source table had.
            long sourceProjectSrsId = this.TargetRepository.GetOrCreateSRS(this.TargetProject.Projection);

            var featureLayers = this.SourceRepository.GetProjectFeatureLayers(SourceProject.Id);
            foreach (var featureLayer in featureLayers)
            {
                if (SynchronizationToken.CancelationRequested)
                    break;
                // The clone is re-parented to the target project and saved before its table is
                // created.
                var layer = featureLayer.Clone();
                layer.ProjectId = this.TargetProject.Id;
                this.TargetRepository.CreateOrUpdate(layer);

                var layerDefinition = this.SourceRepository.GetProjectFeatureLayerTableDefinition(featureLayer);
                layerDefinition.Srid = sourceProjectSrsId;
                layerDefinition.FeatureLayer = layer;

                this.TargetRepository.CreateFeatureLayerTable(layerDefinition);

                // Start the extraction
                this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);

                var reader = new FeatureDbReader(this.SourceDriver);
                var writer = new FeatureDbWriter(this.TargetDriver, layer, SynchronizationToken);
                // Features are filtered by the 2D extraction area. The return value is the number
                // written and decides whether the layer is kept.
                long featuresInRegion = writer.UploadFeatures(reader.GetFeatures(featureLayer, this.ExtractionArea), 
                    layerDefinition.Attributes, layerDefinition.Srid);

                // An empty layer is deleted unless its Index is -1. A layer with Index -1 is kept
                // even when empty, but it gets no spatial index because of the continue.
                if (featuresInRegion == 0 && layer.Index != -1)
                {
                    this.TargetRepository.Delete(layer);
                    continue;
                }

                // Create the spatial index for the working layer.
                this.TargetRepository.CreateSpatialIndex(layer);
            }




        }
        /// <summary>
        /// extract meshes and index from original project given an region.
        /// </summary>
        private void ExtractMeshData()
        {
            if (SynchronizationToken.CancelationRequested)
                return;
            // Mesh upload runs with one transaction for the whole batch instead of one per mesh.
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);

            var sourceDbReader = new MeshAndIndexDbReader(this.SourceDriver, this.SourceProject);
            var writer = new MeshAndIndexDbWriter(this.TargetDriver, TargetProject, SynchronizationToken)
                              { TransactionPerMesh = false };

            // Meshes and their index rows are selected with the 3D form of the area, the same box
            // InitProgress counted.
            writer.UploadData(sourceDbReader.GetIndexAndMesh(this.ExtractionArea.ToBox3D()));
        }
        /// <summary>
        /// Initialize progress structure. Called before start any of the extraction operations
        /// on target database, otherwise the progress will be counted without update since it will not
        /// have any value to track.
        /// </summary>
        private void InitProgress()
        {
            // Intial the build progress for mesh extraction
            var sourceidxReader = new MeshAndIndexDbReader(this.SourceDriver, this.SourceProject);
            // The mesh count uses the same box as the later upload, so the progress total matches
            // the work done.
            long meshCount = sourceidxReader.GetIndexCount(ExtractionArea.ToBox3D());
            SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.Extract3DML_CopyMeshData, meshCount ));
            var sourceDbReader = new MiniTreeDbReader(this.SourceDriver, this.SourceProject);
            long miniTreeCount = sourceDbReader.GetMiniTreeCount();
            // The total is the source minitree count, because the target trees do not exist yet.
            // The third argument is a weight for this process.
            SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Properties.Strings.Extract3DML_RebuildIndex, miniTreeCount, 1000));

            var repositoryLayers = this.SourceRepository.GetProjectFeatureLayers(SourceProject.Id);
            var sourceLayerReader = new FeatureDbReader(this.SourceDriver);
            foreach (Project3DMLFeatureLayer featureLayer in repositoryLayers)
            {
                var layerDefinition = this.SourceRepository.GetProjectFeatureLayerTableDefinition(featureLayer);
                long featuresInLayer = sourceLayerReader.GetFeatureCount(featureLayer, layerDefinition.Srid,
                    this.ExtractionArea);
                
                // Empty layers register no process. That matches ExtractFeatureData, which uploads
                // nothing for them.
                if (featuresInLayer == 0)
                    continue;

                // register a progress process for each non empty feature layer
                SynchronizationToken.BuildProgressAggregator.RegisterProcess(
                    new BuildProcess(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Strings.Extract3DML_FeatureLayer, featureLayer.Name),
                                    featuresInLayer,
                                    0.03));
            }
        }
        #endregion
    }
}
