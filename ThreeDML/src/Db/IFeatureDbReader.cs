using UIBase;

namespace ThreeDML.Db;

/// <summary>
/// Interface for database access to retrieve features
/// </summary>
internal interface IFeatureDbReader
{
    /// <summary>
    /// Without an area, all features of the layer are returned.
    /// </summary>
    IEnumerable<Feature> GetFeatures(Project3DMLFeatureLayer featureLayer, Box2D areaOfInterest = null);

    long GetFeatureCount(Project3DMLFeatureLayer featureLayer);

    long GetFeatureCount(Project3DMLFeatureLayer featureLayer, long srid, Box2D areaOfInterest);
}
