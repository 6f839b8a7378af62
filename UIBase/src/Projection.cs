namespace UIBase
{
    using System;
    using System.Globalization;
    using OSGeo.OSR;

    /// <summary>
    /// A coordinate system, read through GDAL's spatial references. Projections compare by reference:
    /// two objects made from the same definition are different projections to their users.
    /// </summary>
    public class Projection
    {
        public enum AltitudeBase
        {
            AbsoluteGPS,
        }

        /// <summary>The projection of data whose coordinate system is not known: empty WKT, planar.</summary>
        public static readonly Projection Unknown = new Projection(string.Empty);

        private readonly SpatialReference _reference;

        /// <summary>X is longitude (or easting) and Y latitude (or northing), whatever the authority's axis order.</summary>
        private readonly bool _isEquatorFirstAxis;

        public string WKT { get; private set; }

        public Projection(int epsg)
            : this(epsg, true)
        {
        }

        /// <summary>
        /// isEquatorFirstAxis false keeps the axis order the authority defines for the code (latitude
        /// first for EPSG:4326).
        /// </summary>
        public Projection(int epsg, bool isEquatorFirstAxis)
        {
            _isEquatorFirstAxis = isEquatorFirstAxis;
            _reference = new SpatialReference(string.Empty);
            _reference.ImportFromEPSG(epsg);
            _reference.SetAxisMappingStrategy(isEquatorFirstAxis ? AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER : AxisMappingStrategy.OAMS_AUTHORITY_COMPLIANT);
            WKT = Export(_reference);
        }

        /// <summary>A projection from WKT (or any definition GDAL reads); an empty text gives an unknown projection.</summary>
        public Projection(string wkt)
            : this(wkt, false)
        {
        }

        public Projection(string wkt, bool isTemporary)
            : this(wkt, isTemporary, AltitudeBase.AbsoluteGPS)
        {
        }

        /// <summary>
        /// Heights are GPS (ellipsoidal) heights, the only altitude base there is; a temporary projection
        /// is made for one file and is otherwise the same.
        /// </summary>
        public Projection(string wkt, bool isTemporary, AltitudeBase altitudeBase)
        {
            _isEquatorFirstAxis = true;
            WKT = wkt ?? string.Empty;
            if (WKT.Length > 0)
            {
                _reference = new SpatialReference(WKT);
                _reference.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            }
        }

        /// <summary>
        /// A local east-north-up projection in metres, its origin at the given WGS 84 longitude and
        /// latitude: the plane that touches the ellipsoid there.
        /// </summary>
        public Projection(double longitude, double latitude)
        {
            _isEquatorFirstAxis = true;
            _reference = new SpatialReference(string.Format(CultureInfo.InvariantCulture,
                "PROJCS[\"Local ENU {0} {1}\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]," +
                "PROJECTION[\"Orthographic\"],PARAMETER[\"latitude_of_origin\",{1}],PARAMETER[\"central_meridian\",{0}],PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]",
                longitude, latitude));
            _reference.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            WKT = Export(_reference);
        }

        private static string Export(SpatialReference reference)
        {
            reference.ExportToWkt(out string wkt, null);
            return wkt;
        }

        /// <summary>The WKT with every part, a vertical one included.</summary>
        public string GetFullWKT()
        {
            return _reference == null ? string.Empty : Export(_reference);
        }

        /// <summary>The WKT of the horizontal part alone.</summary>
        public string StripVertical()
        {
            if (_reference == null)
            {
                return string.Empty;
            }
            using (var horizontal = _reference.Clone())
            {
                horizontal.StripVertical();
                return Export(horizontal);
            }
        }

        /// <summary>The projection's name, such as "WGS 84 / UTM zone 33N".</summary>
        public string GetDescription()
        {
            return _reference == null ? "Unknown" : _reference.GetName();
        }

        /// <summary>True unless the coordinates are angles (a geographic coordinate system).</summary>
        public bool IsPlanar()
        {
            return _reference == null || _reference.IsGeographic() == 0;
        }

        /// <summary>The authority's code, such as 32633 for EPSG:32633; 0 when there is none.</summary>
        public int GetAuthorityCode()
        {
            string code = _reference == null ? null : _reference.GetAuthorityCode(null);
            return int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        /// <summary>The authority's name, such as "EPSG"; empty when there is none.</summary>
        public string GetAuthorityName()
        {
            return (_reference == null ? null : _reference.GetAuthorityName(null)) ?? string.Empty;
        }

        public string ExportToProj4()
        {
            if (_reference == null)
            {
                return string.Empty;
            }
            _reference.ExportToProj4(out string proj4);
            return proj4;
        }

        /// <summary>
        /// Metres per projection unit at a point: the linear unit of a planar projection; for a
        /// geographic one, the length of a unit of longitude at the point's latitude and height.
        /// </summary>
        public double GetMpp(double x, double y, double z)
        {
            if (IsPlanar())
            {
                return _reference == null ? 1 : _reference.GetLinearUnits();
            }
            double latitude = (_isEquatorFirstAxis ? y : x) * _reference.GetAngularUnits();
            return (_reference.GetSemiMajor() + z) * _reference.GetAngularUnits() * Math.Cos(latitude);
        }

        public PointProjector GetProjector(Projection to)
        {
            return new PointProjector(this, to);
        }

        /// <summary>Transforms the geometry in place from one WKT's coordinate system to the other's.</summary>
        public void OGRGeometryTransform(OSGeo.OGR.Geometry g, string fromWkt, string toWkt)
        {
            using (var projector = new Projection(fromWkt).GetProjector(new Projection(toWkt)))
            {
                if (g.Transform(projector.Transformation) != 0)
                {
                    throw new InvalidOperationException("The geometry could not be transformed.");
                }
            }
        }

        public override string ToString()
        {
            return WKT;
        }

        public class PointProjector : IDisposable
        {
            internal CoordinateTransformation Transformation { get; private set; }

            internal PointProjector(Projection from, Projection to)
            {
                if (from._reference == null || to._reference == null)
                {
                    throw new InvalidOperationException("An unknown projection can not be reprojected.");
                }
                Transformation = new CoordinateTransformation(from._reference, to._reference);
            }

            /// <summary>
            /// Reprojects the first pointCount[0] points of x and y in place. With throwOnFailure, a
            /// point that can not be transformed raises InvalidOperationException.
            /// </summary>
            public void Reproject(double[] x, double[] y, double[] pointCount, bool throwOnFailure)
            {
                int count = (int)pointCount[0];
                if (!Transformation.TransformPoints(count, x, y, new double[count]) && throwOnFailure)
                {
                    throw new InvalidOperationException("The points could not be reprojected.");
                }
            }

            public void Dispose()
            {
                Transformation.Dispose();
            }
        }
    }
}
