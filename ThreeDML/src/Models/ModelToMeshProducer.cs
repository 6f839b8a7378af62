/*
 * Passes through the base producer's mesh items and, on the way, hands the model feature behind
 * each one to a write delegate. For each item whose index has a classification, the first feature
 * of the first classification gets the index's calculated bounding box, height range and
 * projection before the item is yielded unchanged. Items without a classification are yielded
 * untouched.
 */
using OSGeo.OGR;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UIBase;

namespace ThreeDML.Models
{
    /// <summary>
    /// Точка входа для режима PreprocessMode.Models
    /// </summary>
    internal class ModelToMeshProducer : AsyncMultiThreadedMeshProducer
    {
        private Action<Feature> WriteFeatureToDb { get; set; }
        private ProjectionService _ProjectionService = new ProjectionService();

        public ModelToMeshProducer(IEnumerable<Index> indexes, IXplBuilder xplBuilder, SynchronizationToken syncToken = null, Projection targetProjection = null, Action<Feature> writeFeatureToDbDelegate = null)
            : base(indexes, xplBuilder, syncToken, targetProjection)
        {
            // A missing delegate becomes a no-op, so WriteFeatureToDb is never null; features are
            // still updated but are written nowhere.
            WriteFeatureToDb = writeFeatureToDbDelegate ?? new Action<Feature>(feature => { });
        }

        public override IEnumerator<IndexAndMesh> GetEnumerator()
        {
            // The using block disposes the base enumerator even when the consumer stops iterating
            // early.
            using (var baseEnum = base.GetEnumerator())
            {
                while (baseEnum.MoveNext())
                {
                    var item = baseEnum.Current;

                    if (item.Index.Classification.Count > 0)
                    {
                        // First() throws if this classification holds no features;
                        // ModelsParser.FeatureToIndex puts exactly one there.
                        var feature = item.Index.Classification[0].Features.First();
                        UploadFeatureWithGeometry(feature, item);
                    }

                    yield return item;
                }
            }
        }

        internal void UploadFeatureWithGeometry(Feature feature, IndexAndMesh indexAndMesh)
        {
            if (indexAndMesh == null) //we are not asked to extract features from models
                return;

            // The index keeps height on its Y axis (FeatureToIndex stores the feature's Z as the
            // index's Y), so these are the vertical bounds used when no calculated bounding box
            // exists.
            double minZ = indexAndMesh.Index.MinY;
            double maxZ = indexAndMesh.Index.MaxY;

            if (indexAndMesh.Index.CalculatedBBoxWKB != null)
            {
                feature.WKB = indexAndMesh.Index.CalculatedBBoxWKB;

                var projection = indexAndMesh.Index.Projection;
                // The OGR geometry built from the WKB is disposed once heights and geometry have
                // been taken from it.
                using (var bbox = Geometry.CreateFromWkb(indexAndMesh.Index.CalculatedBBoxWKB))
                {
                    var minMaxHeight = feature.GetMinMaxHeight(bbox);
                    minZ = minMaxHeight.Item1;
                    maxZ = minMaxHeight.Item2;
                    feature.SetGeometryAndBBox(bbox, true);
                }
            }
            else
            {
                feature.WKB = null;
            }
            feature.Attributes[ModelsParser.MODEL_MINZ] = minZ;
            feature.Attributes[ModelsParser.MODEL_MAXZ] = maxZ;
            feature.Projection = indexAndMesh.Index.Projection;
            // Called only after all attributes and the projection are set, so the delegate
            // receives the finished feature.
            WriteFeatureToDb(feature);           
        }
    }
}
