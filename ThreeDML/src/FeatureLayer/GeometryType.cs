namespace ThreeDML.FeatureLayer
{
    /// <summary>
    /// Geometry types with OGR's codes; the names go into the store's geometry columns.
    /// </summary>
    public enum GeometryType
    {
        Unknown = 0,
        Point = 1,
        LineString = 2,
        Polygon = 3,
        MultiPoint = 4,
        MultiLineString = 5,
        MultiPolygon = 6,
        GeometryCollection = 7,
    }
}
