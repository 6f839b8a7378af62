namespace ThreeDML.FeatureLayer
{
    using System;
    using System.Collections.Generic;
    using UIBase;

    /// <summary>
    /// Reads the features of a layer file, resumably, with their attributes, geometry type, extent and
    /// projection.
    /// </summary>
    public interface IFeatureLayerParser : IEnumerable<Feature>, IDisposable
    {
        ResumeInfo ResumeInfo { get; set; }

        /// <summary>
        /// Distance, in metres, by which each feature's geometry is buffered.
        /// </summary>
        double Buffer { get; set; }

        int BufferQuadSegments { get; set; }

        IEnumerable<Tuple<string, Type>> GetAttributes();

        GeometryType GetGeometryType();

        long GetFeatureCount();

        /// <summary>
        /// MinX, MinY, MaxX, MaxY.
        /// </summary>
        double[] GetBBox();

        Projection GetProjection();

        LayerPivot? GetPivot(string path = "", double UnitScale = 1);
    }
}
