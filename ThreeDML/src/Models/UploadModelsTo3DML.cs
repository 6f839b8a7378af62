using System;
using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.FeatureLayer;
using ThreeDML.IO;
using ThreeDML.Pyramid;

namespace ThreeDML.Models
{
    /// <summary>
    /// Uploads models layers: each point feature places a model, which the XPL builder converts into a
    /// mesh; the model's footprint goes, with MODEL_MINZ and MODEL_MAXZ, into a feature layer of the
    /// project. The models' pyramid is then built between BestResolution and WorstResolution. A
    /// source's models already stored by an earlier run are skipped.
    /// </summary>
    internal class UploadModelsTo3DML : AsyncTask<Project3DML>
    {
        private DbDriver DbDriver { get; set; }

        private IXplBuilder XplBuilder { get; set; }

        private IXplMerger XplMerger { get; set; }

        private Project3DML Project { get; set; }

        private MeshAndIndexDbWriter MeshWriter { get; set; }

        private IList<DataSourceModels> Sources { get; set; }

        public double BestResolution { get; set; }

        public double WorstResolution { get; set; }

        public UploadModelsTo3DML(DbDriver driver, IXplBuilder xplBuilder, IXplMerger xplMerger, Project3DML project, MeshAndIndexDbWriter meshWriter, IList<DataSourceModels> sources, SynchronizationToken synchronizationToken)
            : base(synchronizationToken)
        {
            DbDriver = driver;
            XplBuilder = xplBuilder;
            XplMerger = xplMerger;
            Project = project;
            MeshWriter = meshWriter;
            Sources = sources;
            // Until a caller sets them, the pyramid's resolutions range from 0 to double.MaxValue.
            BestResolution = 0;
            WorstResolution = double.MaxValue;
        }

        public override Project3DML Execute()
        {
            var projectRepo = new Project3DMLRepository(DbDriver);
            var resumeReader = new ResumeStateDbReader(DbDriver);
            var featureLayers = projectRepo.GetProjectFeatureLayers(Project.Id);
            long srid = projectRepo.GetOrCreateSRS(Project.Projection);

            for (int i = 0; i < Sources.Count; i++)
            {
                // Cancellation is checked here between sources. A source already started is left
                // to the producer and writer, which get the same token.
                if (SynchronizationToken.CancelationRequested)
                {
                    return Project;
                }

                SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);
                // InitState runs once per source, before any of its models are built.
                XplBuilder.InitState();
                var source = Sources[i];
                // The layer UID comes from the source's position in the list, so reordering
                // Sources ties resume state and layers to the wrong source.
                var predictableLayerUID = "Models_" + UIBase.Convert2.ToString(i);

                // The using declaration disposes the parser at the end of each iteration, after
                // the upload returns.
                using var parser = new ModelsParser(source);
                // This must be set before GetIndexEnumerator is iterated, since the parser reads
                // its UID for every index.
                parser.FeatureLayerParser.ResumeInfo = new ResumeInfo(resumeReader.GetResumeState(Project, predictableLayerUID), predictableLayerUID, SynchronizationToken);

                var attributes = parser.FeatureLayerParser.GetAttributes().ToList();
                // The same list with the two extra columns defines a new table and goes with every
                // upload, so both agree.
                attributes.Add(new Tuple<string, Type>(ModelsParser.MODEL_MINZ, typeof(double)));
                attributes.Add(new Tuple<string, Type>(ModelsParser.MODEL_MAXZ, typeof(double)));

                var layer = featureLayers.FirstOrDefault(l => l.PredictableLayerUID == predictableLayerUID);
                // An existing layer with this UID is reused as it is; its table is not compared
                // with the attribute list.
                if (layer is null)
                {
                    layer = new Project3DMLFeatureLayer(Project.Id)
                    {
                        Name = source.Title,
                        PredictableLayerUID = predictableLayerUID
                    };
                    projectRepo.CreateOrUpdate(layer);
                    projectRepo.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition()
                    {
                        FeatureLayer = layer,
                        Attributes = attributes,
                        GeometryType = GeometryType.Polygon,
                        Srid = srid,
                    });
                }

                // Each model is classified, whole, as its own footprint feature.
                parser.ClassifyingLayer = layer;
                var featureWriter = new FeatureDbWriter(DbDriver, layer, SynchronizationToken);
                // Null is passed when the source is already in the project projection.
                var targetProjection = Project.Projection != parser.FeatureLayerParser.GetProjection() ? Project.Projection : null;
                var producer = new ModelToMeshProducer(parser.GetIndexEnumerator(), XplBuilder, SynchronizationToken, targetProjection,
                    feature => featureWriter.UploadFeatures(new[] { feature }, attributes, srid));
                // UploadData drives the lazy enumeration, so features are read, built and written
                // only during this call.
                MeshWriter.UploadData(producer);

                // A cancelled source gets no spatial index.
                if (!SynchronizationToken.CancelationRequested)
                {
                    projectRepo.CreateSpatialIndex(layer);
                }
            }

            // The pyramid is built only if cancellation was not requested during any source, the
            // last one included.
            if (SynchronizationToken.CancelationRequested)
            {
                return Project;
            }

            // The pyramid's root covers the whole world in the project projection.
            new QuadTreeBuilder(new MeshAndIndexDbReader(DbDriver, Project), MeshWriter, QuadTreeNode.World(Project.Projection), XplMerger, SynchronizationToken)
            {
                BestResolution = BestResolution,
                WorstResolution = WorstResolution,
            }.Execute();

            return Project;
        }
    }
}
