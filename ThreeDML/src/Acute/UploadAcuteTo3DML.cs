/*
 * Uploads each configured mesh source into the project database and then builds level-of-detail
 * parents above the uploaded tiles. For each source it chooses a parser by file extension,
 * reserves a range of node ids, streams parsed meshes through a multithreaded producer into the
 * mesh writer, and then rereads tile-node indexes from the database where needed. Top-level tiles
 * get their bounds adjusted and, unless the algorithm is 2, a city root; algorithm 3 also runs the
 * quadtree merge over that source's id range. After all sources a marker record is uploaded, and
 * algorithm 2 runs one global quadtree build. Cancellation is checked between stages and returns
 * the project unchanged from that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using ThreeDML.Acute;
using ThreeDML.Db;
using ThreeDML.IO;
using ThreeDML.Pyramid;
using ThreeDML.Properties;
using UIBase;

namespace ThreeDML.Acute
{
    /// <summary>
    /// Upload mesh to ELMERIO
    /// </summary>
	internal class UploadAcuteTo3DML : AsyncTask<Project3DML>
	{
        private static readonly ILog _log = Logger.CreateLoggerForCurrentClass();
		
        /// <summary>
        /// Mesh to save
        /// </summary>
		private Project3DML Project { get; set; }

        /// <summary>
        /// Mesh
        /// </summary>
        private IList<DataSourceMesh> SourceFolders { get; set; }

		/// <summary>
		/// DbDriver
		/// </summary>
		private DbDriver DbDriver { get; set; }

        /// <summary>
        /// XplBuilder
        /// </summary>
        private IXplBuilder XplBuilder { get; set; }

		/// <summary>
		/// XplMerger
		/// </summary>
		private IXplMerger XplMerger { get; set; }

		/// <summary>
		/// Mesh writer.
		/// </summary>
		private MeshAndIndexDbWriter MeshWriter { get; set; }

        /// <summary>
        /// LOD build algorithm to use.
        /// </summary>
        public int BuildAlgorithm { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="driver">driver</param>
        /// <param name="xplBuilder">xplBuilder</param>
        /// <param name="xplMerger">xplMerger</param>
        /// <param name="project">project</param>
        /// <param name="meshWriter">meshWriter</param>
        /// <param name="cityLayerSources">cityLayerSources</param>
        /// <param name="synchronizationToken">synchronizationToken</param>
        public UploadAcuteTo3DML(DbDriver driver, IXplBuilder xplBuilder, IXplMerger xplMerger, Project3DML project, MeshAndIndexDbWriter meshWriter, IList<DataSourceMesh> cityLayerSources, SynchronizationToken synchronizationToken)
            : base(synchronizationToken)
        {
            // Read from configuration at construction; the public setter can change it before
            // Execute. Values 2 and 3 select the global quadtree build and the per-source quadtree
            // merge respectively.
            this.BuildAlgorithm = Configuration3DML.Instance.Acute_BuildAlgorithm;
            this.SourceFolders = cityLayerSources;
            this.Project = project;
            this.DbDriver = driver;
            this.XplBuilder = xplBuilder;
            this.XplMerger = xplMerger;
            this.MeshWriter = meshWriter;
        }

        /// <summary>
		/// Execution
        /// </summary>
        /// <returns>Task</returns>
		public override Project3DML Execute()
		{
            // One reader serves every source as well as the final global build.
            var indexAndMeshReader = new MeshAndIndexDbReader(this.DbDriver, this.Project);
            var resumeStateReader = new ResumeStateDbReader(this.DbDriver);

            // Each source receives its own consecutive id range starting here, so ids from
            // different sources do not overlap.
            long nextNodeId = 1;
            using (var featureClassificator = new XplBuilderFeatureClassificator(
                new FeatureDbReader(this.DbDriver), 
                new Project3DMLRepository(this.DbDriver).GetProjectFeatureLayers(this.Project.Id).Where(f => f.Index != -1),
                this.Project.Projection))
            {
                for (var i = 0; i < SourceFolders.Count; i++)
                {
                    // Builder state is reset so nothing from the previous source carries over.
                    this.XplBuilder.InitState();
                    var source = SourceFolders[i];
                    this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
                    // First id of this source's range; together with nextNodeId - 1 it bounds the
                    // indexes the quadtree merge will touch.
                    var startNodeId = nextNodeId;
                    var parser = MeshHelper.GenerateMeshParser(source.Path, source.Projection, featureClassificator, nextNodeId);

                    parser.MaxBestResolution = this.Project.MaxBestResolution;
                    // True only for the _ELMERIOParser; it decides whether all tile nodes are
                    // reread, the world bounds and the quadtree margin.
                    var is3DMLSource = parser is _ELMERIOParser;

                    parser.BuildAlgorithm = this.BuildAlgorithm;

                    // The parser reads the minimum range only when the builder cannot recalculate
                    // resolution itself.
                    parser.ReadMinRange = !this.XplBuilder.CanRecalculateResolution;

                    // Reserves twice the node count to leave room for merged nodes; for example
                    // 500 nodes starting at id 1 reserve ids 1 to 1000, and the next source starts
                    // at 1001.
                    nextNodeId += parser.GetNodesCount() * 2; //merged nodes

                    // Resume state is keyed by the source's position in the list, so reordering
                    // sources pairs them with other saved states.
                    string sourceName = "Mesh_" + UIBase.Convert2.ToString(i);
                    parser.ResumeInfo = new ResumeInfo(resumeStateReader.GetResumeState(this.Project, sourceName), sourceName, this.SynchronizationToken);
                    // A target projection is passed only when the project's projection differs
                    // from the parser's; otherwise null is passed and no reprojection target is
                    // given.
                    var meshProducer = new AsyncMultiThreadedMeshProducer(parser, this.XplBuilder, this.SynchronizationToken, this.Project.Projection != parser.GetProjection() ? this.Project.Projection : null);
                    this.MeshWriter.UploadData(meshProducer);

                    if (this.SynchronizationToken.CancelationRequested)
                    {
                        return this.Project;
                    }

                    var tileNodes = parser.GetTileNodes().ToList();
                    if (tileNodes.Count != 0)
                    {
                        // Tile nodes with Resolution 0 are the ones replaced by their full
                        // database rows below.
                        var updateOnlyIndexes = tileNodes.Where(t => t.Resolution == 0).Select(t => t.Id).ToList();
                        if (updateOnlyIndexes.Count > 0)
                        {
                            /* Get indexes from database, this way resume state will be updated with correct Resolution and MergedAreaCount */
                            var fullDbIndexes = indexAndMeshReader.GetIndexes(updateOnlyIndexes).ToDictionary(t => t.Id);

                            for (int j = 0; j < tileNodes.Count; j++)
                            {
                                // A Resolution-0 tile missing from the database is logged and kept
                                // as the parser returned it.
                                if (tileNodes[j].Resolution == 0)
                                {
                                    if (fullDbIndexes.ContainsKey(tileNodes[j].Id))
                                    {
                                        tileNodes[j] = fullDbIndexes[tileNodes[j].Id];
                                    }
                                    else
                                    {
                                        _log.ErrorFormat(Strings.UploadMeshTo3DML_TileRes0Error, tileNodes[j].Id);
                                    }
                                }
                            }
                        }

                        // Unlike the branch above, every tile node is replaced here, and the
                        // dictionary indexer throws if an id is absent from the database.
                        if (is3DMLSource)
                        {
                            List<long> indexes = tileNodes.Select(y => y.Id).ToList();
                            var tileIndexesMap = indexAndMeshReader.GetIndexes(indexes).ToDictionary(y => y.Id);
                            for (int j = 0; j < tileNodes.Count; j++)
                            {
                                tileNodes[j] = tileIndexesMap[tileNodes[j].Id];
                            }
                        }

                        /* Duplicated tile nodes when cj generates the jobs. */
                        if (tileNodes[0].ParentId == -1)
                        {
                            /* Recalculate top tiles BBs, thiw operation up the tile nodes bounds calculated by merge.*/
                            this.AdjustDimensions(indexAndMeshReader, tileNodes);
                            // Adjusting dimensions stops early on cancellation, so it is checked
                            // again before the city root is uploaded.
                            if (this.SynchronizationToken.CancelationRequested)
                            {
                                return this.Project;
                            }
                            // The city root is skipped when algorithm 2 is selected.
                            if (this.BuildAlgorithm != 2) // Not add city node when using classic pyramid build algorithm.
                            {
                                this.AddCityRoot(tileNodes);
                            }
                        }
                        else
                        {
                            // When tiles already have parents, a stage is still started and every
                            // tile reported as skipped, so progress steps stay aligned with the
                            // other branch.
                            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
                            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemSkipped, tileNodes.Count);
                        }

                        /* Build hierarchical lod tree. */
                        if (this.BuildAlgorithm == 3)
                        {
                            if (this.SynchronizationToken.CancelationRequested)
                            {
                                return this.Project;
                            }

                            // Simplification is turned off for this merge.
                            var settings = Loader3DSettings.Defaults();
                            settings.DoSimplify = false;
                            using (var merger = new XplMerger(settings))
                            {
                                // Bounding box covering every tile node.
                                var totalLimits = Index.FromIndexes(tileNodes);
                                // Rounded base-2 log of the average tile resolution; for example
                                // an average of 6 gives log2 6 ≈ 2.58, which rounds to 3.
                                int pyramidSizePower = (int)Math.Round(Math.Log((from idx in tileNodes select idx.Resolution).Average(), 2)); // Resolution power for texels size
                                // With power 3 this is 8 × 256 = 2048 metres.
                                double pyramidSize = Math.Pow(2, pyramidSizePower) * 256;
                                double sizeMetersX = (totalLimits.MaxX - totalLimits.MinX) * totalLimits.UppToMeterRatioX;
                                // Converts the extent to metres; worked on: 5000 m over 2048 m
                                // blocks gives ceil 3, log2 ≈ 1.58, ceil 2, so powerBaseX on the
                                // next line is 4.
                                double sizeMetersZ = (totalLimits.MaxZ - totalLimits.MinZ) * totalLimits.UppToMeterRatioZ;
                                // Start at pyramidSizePower to contemplate 1x1 or 2x1 texels in a square
                                var powerBaseX = Math.Pow(2, Math.Max(0, Math.Ceiling(Math.Log(Math.Ceiling(Math.Max(sizeMetersX, sizeMetersZ) / pyramidSize), 2))));
                                // Converts the metre size back to index units separately for X and
                                // Z; the Z size is used as the node's third-axis extent.
                                double sizeX = pyramidSize / totalLimits.UppToMeterRatioX;
                                double sizeY = pyramidSize / totalLimits.UppToMeterRatioZ;

                                var builder = new AcuteQuadTreeBuilder(indexAndMeshReader, this.MeshWriter, merger, is3DMLSource, this.SynchronizationToken);

                                // ELMERIO sources use the exact tile bounds; other sources get a
                                // square grid from the minimum corner with side powerBaseX × size
                                // and a fixed Y span of ±4e7.
                                QuadTreeNode world =
                                    is3DMLSource ? new QuadTreeNode(totalLimits.MinX, totalLimits.MinY, totalLimits.MinZ, totalLimits.MaxX, totalLimits.MaxY, totalLimits.MaxZ) :
                                        new QuadTreeNode(totalLimits.MinX, -4e7, totalLimits.MinZ, totalLimits.MinX + (powerBaseX * sizeX), +4e7, totalLimits.MinZ + (powerBaseX * sizeY));
                                // World power is log2(powerBaseX) plus pyramidSizePower, for
                                // example 2 + 3 = 5; merging begins at power 3, limited to this
                                // source's reserved id range.
                                builder.Execute(world, (int)(Math.Log(powerBaseX) / Math.Log(2)) + pyramidSizePower, pyramidSizePower, startNodeId, nextNodeId - 1);
                            }
                        }
                    }
                }
            }

            /* Requiered for more efficient "has finished" notification (only in MeshWriter so far). */
            try // Sometimes if error on scene this insert fails - need to avoid it because is the final state when everything is ok 
            {
                // Marker record with ParentId -3 and an id just past every reserved range.
                this.MeshWriter.UploadData(new IndexAndMesh[] { new IndexAndMesh() { Mesh = new Mesh(), Index = new Index() { Id = nextNodeId, ParentId = -3} } });
            }
            catch (Exception)
            {
            }

            if (this.BuildAlgorithm == 2)
            {
                if (this.SynchronizationToken.CancelationRequested)
                {
                    return this.Project;
                }

                // Builds over the world extent for the project projection, covering data from all
                // sources at once.
                var globalBuilder = new QuadTreeBuilder(indexAndMeshReader, this.MeshWriter, QuadTreeNode.World(Project.Projection), this.XplMerger, this.SynchronizationToken);
                globalBuilder.Execute();
            }

            return this.Project;
        }

        /// <summary>
        /// Get together all top level indexes into one city root index.
        /// </summary>
        /// <param name="tileNodes"></param>
        private void AddCityRoot(List<Index> tileNodes)
        {
            // Root bounds enclose all top-level tiles; ParentId -2 marks it as the city root.
            var cityRoot = Index.FromIndexes(tileNodes);
            cityRoot.ParentId = -2;
            cityRoot.Source = MeshSource.Merged;
            // Uploaded as the parent of every tile id; then the in-memory tile nodes are relinked
            // to the root id so later steps see the new parent.
            this.MeshWriter.UploadDataAsParentMesh(new IndexAndMesh() { Index = cityRoot }, tileNodes.Select(n => n.Id), null);
            tileNodes.ForEach(idx => idx.ParentId = cityRoot.Id);
        }

        /// <summary>
        /// Adjust meshes sourceFolders to expand corners to avoid LOD errors.
        /// </summary>
        /// <param name="indexAndMeshReader"></param>
        /// <param name="tileNodes"></param>
        private void AdjustDimensions(IMeshAndIndexDbReader indexAndMeshReader, IList<Index> tileNodes)
        {
            // Starts its own progress stage, reporting one item per tile; cancellation stops
            // between tiles, leaving later tiles unadjusted.
            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);

            var adjuster = new AdjustPyramidDimensions(indexAndMeshReader, this.MeshWriter, this.SynchronizationToken);
            foreach (Index idx in tileNodes)
            {
                if (this.SynchronizationToken.CancelationRequested)
                {
                    return;
                }

                adjuster.AdjustDimensions(idx);
                this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);
            }
        }
	}
}
