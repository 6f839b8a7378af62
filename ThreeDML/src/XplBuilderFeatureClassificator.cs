/*
 * Finds, for one index, the features of each configured layer that fall in its box. The index box
 * is reprojected into the project projection, and the reader is queried per layer. On non-last
 * nodes, features that are small relative to the node resolution are dropped. The remainder is
 * sorted by area, largest first. After Dispose, the public entry point returns an empty list
 * because the projection service is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ThreeDML
{
    using log4net;
    using UIBase;

    internal class XplBuilderFeatureClassificator : IXplBuilderFeatureClassificator, IDisposable
    {
        #region Private Fields

        private static ILog _log = Logger.CreateLoggerForCurrentClass();

        private bool disposed;

        /// <summary>
        /// Never null; a null argument becomes an empty list, which yields an empty result.
        /// </summary>
        private IEnumerable<Project3DMLFeatureLayer> FeatureLayers;

        #endregion Private Fields

        #region Public Constructors

        public XplBuilderFeatureClassificator(ThreeDML.Db.IFeatureDbReader featureReader, IEnumerable<Project3DMLFeatureLayer> featureLayers, Projection projectProjection = null)
        {
            FeatureReader = featureReader;
            FeatureLayers = featureLayers ?? new List<Project3DMLFeatureLayer>();
            Projection = projectProjection;
            ProjectionService = new ProjectionService();
        }

        #endregion Public Constructors

        #region Private Properties

        private ThreeDML.Db.IFeatureDbReader FeatureReader { get; set; }

        private Projection Projection { get; set; }

        private IProjectionService ProjectionService { get; set; }

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Reads the 2D box from the reprojected rectangle. Row 0 supplies x, row 1 supplies y, and
        /// elements 1 and 2 of each row become min and max.
        /// </summary>
        public List<MeshClassification> GetClassification(Index index)
        {
            if (disposed)
            {
                return new List<MeshClassification>();
            }

            var rectangle = ProjectionService.ReprojectCoordinates(index, Projection);

            double minx = rectangle[0][1];
            double miny = rectangle[1][1];
            double maxx = rectangle[0][2];
            double maxy = rectangle[1][2];

            return GetClassification(minx, miny, maxx, maxy, index);
        }

        /// <summary>
        /// Returns one MeshClassification per layer, even when that layer's list is empty. With no
        /// reader, the result is empty.
        /// </summary>
        internal List<MeshClassification> GetClassification(double minx, double miny, double maxx, double maxy, Index index)
        {
            var finalResult = new List<MeshClassification>();
            if (FeatureReader != null)
            {
                foreach (var featureLayer in FeatureLayers)
                {
                    var features = FeatureReader.GetFeatures(featureLayer, new Box2D { MinX = minx, MinY = miny, MaxX = maxx, MaxY = maxy });
                    var featureCount = features.Count();

                    var loggerMessage = new StringBuilder();

                    _log.Debug(String.Format("Index= {0} , intersected features={1} , box={2},{3},{4},{5}", index.Id, featureCount, minx, miny, maxx, maxy));

                    List<Feature> filteredFeatures = new List<Feature>();

                    loggerMessage.Append("Index=" + index.Id.ToString());

                    if (index.IsLast)
                    {
                        loggerMessage.Append(", Last node- skipping radius filter!");
                        filteredFeatures.AddRange(features);
                    }
                    else
                    {
                        foreach (var feature in features)
                        {
                            // A feature is kept when GeomLen × Resolution ≤ GeomArea × the
                            // configured factor. For example, length 100 and resolution 0.5 give
                            // 50, while area 1000 and factor 0.1 give 100, so it is kept.
                            var minGeomLength = feature.GeomLen * index.Resolution;
                            var maxGeomArea = feature.GeomArea * Configuration3DML.Instance.XplBuilderFeatureClassificator_FeatureAreaPercentageFilter;

                            if (minGeomLength <= maxGeomArea)
                            {
                                filteredFeatures.Add(feature);
                            }
                        }
                    }

                    loggerMessage.Append(String.Format("sort feature by area (feature count= {0})...", filteredFeatures.Count));
                    filteredFeatures.Sort(CompareByArea);

                    _log.Debug(loggerMessage.ToString());
                    loggerMessage.Clear();

                    foreach (var curFeature in filteredFeatures)
                    {
                        // Tags each kept feature with the project projection that the query box
                        // was expressed in.
                        curFeature.Projection = Projection;
                    }
                    finalResult.Add(new MeshClassification { Features = filteredFeatures, Layer = featureLayer });
                }
            }
            return finalResult;
        }

        /// <summary>
        /// Arguments are reversed relative to ascending order, so a larger GeomArea sorts first.
        /// </summary>
        private int CompareByArea(Feature f1, Feature f2)
        {
            return f2.GeomArea.CompareTo(f1.GeomArea);
        }

        /// <summary>
        /// Safe to call more than once; the null check skips the second dispose.
        /// </summary>
        public void Dispose()
        {
            if (ProjectionService != null)
            {
                ProjectionService.Dispose();
            }
            ProjectionService = null;
            disposed = true;
        }

        #endregion Public Methods
    }
}
