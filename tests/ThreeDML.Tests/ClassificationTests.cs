using System;
using System.Linq;
using ThreeDML.FeatureLayer;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class ClassificationTests
    {
        [Fact]
        public void VectorFileOpensAsALayerOfMeasuredFeatures()
        {
            using var store = new TempStore();
            var path = ClassificationData.WriteParcels(store.Folder);
            using var parser = FeatureLayerParser.Create(path);
            Assert.IsType<OGRParser>(parser);
            Assert.Equal(2, parser.GetFeatureCount());
            Assert.Equal(new[] { 500000.0, 5760030, 501100, 5761010 }, parser.GetBBox());
            Assert.Equal(32633, parser.GetProjection().GetAuthorityCode());
            Assert.Equal(GeometryType.Polygon, parser.GetGeometryType());
            Assert.Equal(new[] { Tuple.Create("owner", typeof(string)), Tuple.Create("floors", typeof(int)), Tuple.Create("height", typeof(double)) }, parser.GetAttributes());

            var features = parser.ToList();
            Assert.Equal(2000, features[0].GeomArea, 6);
            Assert.Equal(180, features[0].GeomLen, 6);
            Assert.Equal("city", features[0].Attributes["owner"]);
            Assert.Equal(3, features[0].Attributes["floors"]);
            Assert.Equal(new[] { 500000.0, 500050, 5760030, 5760070 }, new[] { features[0].MinX, features[0].MaxX, features[0].MinY, features[0].MaxY });

            using var buffered = FeatureLayerParser.Create(path, null, 2.0);
            var grown = buffered.First();
            Assert.Equal(499998, grown.MinX, 6);
            Assert.True(grown.GeomArea > 2000 + 2 * 180);

            using var again = FeatureLayerParser.Create(path);
            var wgs84 = new Projection(4326);
            var reprojected = FeatureLayerParser.Reproject(again, wgs84).First();
            Assert.Same(wgs84, reprojected.Projection);
            Assert.InRange(reprojected.MinX, 14.99, 15.01);
            Assert.InRange(reprojected.MinY, 51.98, 52.0);
            Assert.Throws<NotSupportedException>(() => FeatureLayerParser.Create(System.IO.Path.Combine(store.Folder, "layer.csv")));
        }
    }
}
