using System;
using OSGeo.OGR;
using Xunit;

namespace UIBase.Tests
{
    public class ProjectionTests
    {
        private static double[] Project(Projection from, Projection to, double x, double y)
        {
            var xs = new[] { x };
            var ys = new[] { y };
            using (var projector = from.GetProjector(to))
            {
                projector.Reproject(xs, ys, new double[] { 1 }, true);
            }
            return new[] { xs[0], ys[0] };
        }

        [Fact]
        public void DescribesAndReprojectsBetweenProjections()
        {
            var utm = new Projection(32633);
            Assert.Equal("WGS 84 / UTM zone 33N", utm.GetDescription());
            Assert.Equal("EPSG", utm.GetAuthorityName());
            Assert.Equal(32633, utm.GetAuthorityCode());
            Assert.True(utm.IsPlanar());
            // UTM units are metres, so one unit is one metre anywhere.
            Assert.Equal(1, utm.GetMpp(500000, 0, 0));
            Assert.Contains("+proj=utm +zone=33", utm.ExportToProj4());

            var fromWkt = new Projection(utm.WKT);
            Assert.Equal(32633, fromWkt.GetAuthorityCode());
            // The same authority code does not make two projections Equal.
            Assert.NotEqual(utm, fromWkt);

            // A compound system with a vertical part. StripVertical keeps only the horizontal
            // part.
            var compound = new Projection("EPSG:32633+5773");
            Assert.Contains("VERT_CS", compound.GetFullWKT());
            Assert.DoesNotContain("VERT_CS", compound.StripVertical());
            Assert.Equal(32633, new Projection(compound.StripVertical()).GetAuthorityCode());

            var wgs84 = new Projection(4326);
            var xs = new[] { 15.0, 16.0, 14.0 };
            var ys = new[] { 0.0, 10.0, 20.0 };
            using (var projector = wgs84.GetProjector(utm))
            {
                projector.Reproject(xs, ys, new double[] { 2 }, true);
            }
            // 15°E is zone 33's central meridian, so it maps to the 500000 m false easting, and
            // the equator maps to northing 0.
            Assert.Equal(500000, xs[0], 3);
            Assert.Equal(0, ys[0], 3);
            Assert.True(xs[1] > 600000 && ys[1] > 1100000);
            // With 2 passed, the third point keeps its input coordinates.
            Assert.Equal(new[] { 14.0, 20.0 }, new[] { xs[2], ys[2] });

            using (var point = Geometry.CreateFromWkt("POINT (15 52)"))
            {
                utm.OGRGeometryTransform(point, wgs84.WKT, utm.WKT);
                Assert.Equal(500000, point.GetX(0), 3);
                // This is 52°N on the central meridian, given in longitude-then-latitude order.
                Assert.Equal(5761038.2, point.GetY(0), 1);
            }
        }

        [Fact]
        public void GeographicUnitsDependOnLatitudeAndAxisOrder()
        {
            var wgs84 = new Projection(4326);
            Assert.False(wgs84.IsPlanar());
            // At the equator one degree is 111319.49 m. At 60° latitude it halves, since cos 60° =
            // 0.5, giving 55659.75. Longitude alone does not change it.
            Assert.Equal(111319.49, wgs84.GetMpp(0, 0, 0), 2);
            Assert.Equal(55659.75, wgs84.GetMpp(0, 60, 0), 2);
            Assert.Equal(111319.49, wgs84.GetMpp(60, 0, 0), 2);

            // With latitude first, the first argument is read as latitude. So (60, 0) gives the
            // 60° value, and (52, 15) lands on the central meridian.
            var latitudeFirst = new Projection(4326, isEquatorFirstAxis: false);
            Assert.Equal(55659.75, latitudeFirst.GetMpp(60, 0, 0), 2);
            var utm = Project(latitudeFirst, new Projection(32633), 52, 15);
            Assert.Equal(500000, utm[0], 3);
        }

        [Fact]
        public void LocalEnuProjectionIsMetricAroundItsOrigin()
        {
            var enu = new Projection(10, 50);
            Assert.True(enu.IsPlanar());
            Assert.Equal(1, enu.GetMpp(0, 0, 0));
            Assert.Contains("10", enu.GetDescription());

            var wgs84 = new Projection(4326);
            // The origin given at construction maps to (0, 0).
            var origin = Project(wgs84, enu, 10, 50);
            Assert.Equal(0, origin[0], 6);
            Assert.Equal(0, origin[1], 6);
            var east = Project(wgs84, enu, 10.001, 50);
            // 0.001° of longitude at 50°N is about 111.3 m × cos 50°, roughly 72 m; 0.001° of
            // latitude is about 111 m.
            Assert.Equal(71.7, east[0], 0);
            Assert.Equal(0, east[1], 1);
            var north = Project(wgs84, enu, 10, 50.001);
            Assert.Equal(111.2, north[1], 0);
        }

        [Fact]
        public void UnknownProjectionHasNoCoordinateSystem()
        {
            // Unknown and an empty definition behave alike: no WKT, planar, one unit per metre,
            // and no projector.
            foreach (var unknown in new[] { Projection.Unknown, new Projection(string.Empty) })
            {
                Assert.Equal(string.Empty, unknown.WKT);
                Assert.True(unknown.IsPlanar());
                Assert.Equal("Unknown", unknown.GetDescription());
                Assert.Equal(0, unknown.GetAuthorityCode());
                Assert.Equal(string.Empty, unknown.GetAuthorityName());
                Assert.Equal(1, unknown.GetMpp(0, 0, 0));
                Assert.Throws<InvalidOperationException>(() => unknown.GetProjector(new Projection(4326)));
            }
            // An empty definition gives a new instance, not the shared Unknown.
            Assert.NotSame(Projection.Unknown, new Projection(string.Empty));
            // Text that is neither empty nor a valid definition throws.
            Assert.ThrowsAny<Exception>(() => new Projection("not a coordinate system"));
        }
    }
}
