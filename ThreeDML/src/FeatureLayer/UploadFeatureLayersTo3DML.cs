/*
 * Uploads each classification source as a feature layer of a 3DML project, in list order. For
 * every source it opens a parser, finds the project layer whose UID is "Classification_" plus the
 * source's position, or creates that layer and its feature table, attaches the stored resume
 * state, reprojects the features into the project projection and writes them. A spatial index is
 * built after each upload unless cancellation was requested. Cancellation is checked at the start
 * of every source, and the project is returned either way.
 */
using System.Collections.Generic;
using System.Linq;
using ThreeDML.Db;
using ThreeDML.IO;

namespace ThreeDML.FeatureLayer
{

    internal class UploadFeatureLayersTo3DML : AsyncTask<Project3DML>
    {
        Project3DML Project;
        IList<DataSourceClassification> ClassificationSources;

        private DbDriver DbDriver;

        public UploadFeatureLayersTo3DML(DbDriver dbDriver, Project3DML project, IEnumerable<DataSourceClassification> classifications, SynchronizationToken synchronizationToken) : base(synchronizationToken)
        {
            this.Project = project;
            this.ClassificationSources = new List<DataSourceClassification>(classifications);
            this.DbDriver = dbDriver;
        }

        public override Project3DML Execute()
        {
            var projectRepo = new Project3DMLRepository(DbDriver);
            var resumeReader = new ResumeStateDbReader(DbDriver);

            var featureLayers = projectRepo.GetProjectFeatureLayers(Project.Id);
            // Resolved once and reused for every layer's table definition and upload.
            long sridForProject = projectRepo.GetOrCreateSRS(Project.Projection);

            for (int i = 0; i < ClassificationSources.Count; i++)
            {
                // Returns early, so layers uploaded in earlier iterations stay, and later sources
                // are not touched.
                if (SynchronizationToken.CancelationRequested)
                    return Project;

                SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0L);

                var fl = ClassificationSources[i];

                // The UID depends only on position, so the source at index 1 maps to
                // "Classification_1"; reordering sources pairs them with different existing
                // layers.
                var predictableLayerUID = "Classification_" + i;

                // The using declaration disposes the parser at the end of each iteration.
                using var flp = FeatureLayerParser.Create(fl.Path, fl.Projection, fl.Tolerance);

                var attributes = flp.GetAttributes().ToList();

                // Inside the lambda, fl is the layer record and shadows the outer classification
                // variable.
                var layer = featureLayers.FirstOrDefault(fl => fl.PredictableLayerUID == predictableLayerUID);
                // The table is created only together with a new layer record, so an existing layer
                // keeps the table it already has.
                if (layer is null)
                {
                    layer = new Project3DMLFeatureLayer(Project.Id)
                    {
                        Name = fl.Title,
                        Tolerance = fl.Tolerance,
                        PredictableLayerUID = predictableLayerUID
                    };

                    projectRepo.CreateOrUpdate(layer);

                    projectRepo.CreateFeatureLayerTable(new Project3DMLFeatureLayerTableDefinition()
                    {
                        FeatureLayer = layer,
                        Attributes = attributes,
                        GeometryType = flp.GetGeometryType(),
                        Srid = sridForProject,
                    });
                }

                // Resume state is read for this layer and attached to the parser before the
                // features are read.
                flp.ResumeInfo = new ResumeInfo(resumeReader.GetResumeState(layer), predictableLayerUID, SynchronizationToken);
                var dbWriter = new FeatureDbWriter(DbDriver, layer, SynchronizationToken);

                var projected = FeatureLayerParser.Reproject(flp, Project.Projection);

                dbWriter.UploadFeatures(projected, attributes, sridForProject);

                // Skipped after cancellation, so a partial upload is left without a spatial index.
                if (!SynchronizationToken.CancelationRequested)
                    projectRepo.CreateSpatialIndex(layer);
            }

            return Project;
        }
    }
}
