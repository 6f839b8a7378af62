/*
 * Turns a map layer feature into one flat record: id, X/Y/Z bounding box, 2D little-endian WKB and
 * named attribute values, built from database column values or from an OGR feature. The OGR path
 * reshapes the geometry to fit its layer (optional GEOS buffer, Z removal, single/multi coercion).
 * It can also derive an area and a length, converted to meters for non-planar projections through
 * UppToMeterRatioX/Y. All temporary geometries are disposed before the constructor returns. Static
 * helpers turn WKT or GML into the same 2D little-endian WKB form.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ThreeDML.Db;

using OSGeo.OGR;

namespace ThreeDML
{
    //! A feature is an object representing a map's layer feature 
    public class Feature
    {
        #region -- [ Constants ] ---------------------------

        /// <summary>
        /// Column names that the dictionary constructor takes out of the attribute set and stores
        /// in FID, WKB, GeomArea and GeomLen instead.
        /// </summary>
        public static readonly string FID_COLUMN = "OGC_FID";
        public static readonly string GEOMETRY_COLUMN = "GEOMETRY";
        public static readonly string GEOMETRY_AREA = "GEOMAREA";
        public static readonly string GEOMETRY_LEN = "GEOMLEN";

        #endregion

        #region -- [ Properties ] --------------------------

        private double maxX;
        //! Feature Id
        public long FID { get; set; }
        //! minX - Feature's MBR minimum coordinates (X).
        public double MinX { get; set; }
        //! minY - Feature's MBR minimum coordinates (Y).
        public double MinY { get; set; }
        //! minZ - Feature's MBR minimum coordinates (Z).
        public double MinZ { get; set; }
        //! maxX - Feature's MBR maximum coordinates (X).
        public double MaxX { get { return maxX; } set { maxX = value; } }
        //! maxY - Feature's MBR maximum coordinates (Y).
        public double MaxY { get; set; }
        //! maxX - Feature's MBR maximum coordinates (Z).
        public double MaxZ { get; set; }
        //! geometry - Geomery stored in WKB (Well Known Binary) format.
        public byte[] WKB { get; set; }
        //! Feature attribute list. 
        public Dictionary<string, object> Attributes { get; private set; }
        //! Projection in witch the geometry is being represented.
        public UIBase.Projection Projection { get; set; }
        //! Calculated feature area with of the feature
        public double GeomArea { get; set; }
        //! Calculated fetaure lenght or boundary lenght
        public double GeomLen { get; set; }

        #endregion

        #region -- [ Constructors ] -------------------------------

        //! Create an empty feature.
        public Feature()
        {
            // FID starts at -1 and Attributes is never null, so the OGR constructor, which chains
            // here, can add fields straight away.
            this.Attributes = new Dictionary<string, object>();
            this.FID = -1;
        }

        //! Create a feature from a dictionary of column values.
        internal Feature(Dictionary<string, object> values)
        {
            // Both the FID and GEOMETRY keys must be present: the dictionary indexer throws when a
            // key is missing, even if its value would be null.
            this.FID = DbAdapter.Convert<long>(values[Feature.FID_COLUMN]);
            // A null geometry leaves WKB null and the bounding box at zero.
            if (values[Feature.GEOMETRY_COLUMN] != null)
            {
                using (Geometry geometry = Geometry.CreateFromWkb((byte[])values[Feature.GEOMETRY_COLUMN]))
                    this.SetGeometryAndBBox(geometry);
            }

            // Attributes is a copy, so removing the special columns does not change the caller's
            // dictionary.
            this.Attributes = new Dictionary<string, object>(values);
            this.Attributes.Remove(Feature.FID_COLUMN);
            this.Attributes.Remove(Feature.GEOMETRY_COLUMN);
            // Area and length are optional columns; when absent, GeomArea and GeomLen stay 0.
            if (Attributes.ContainsKey(GEOMETRY_AREA))
            {
                GeomArea = DbAdapter.Convert<double>(values[Feature.GEOMETRY_AREA]);
                this.Attributes.Remove(Feature.GEOMETRY_AREA);
            }
            if (Attributes.ContainsKey(GEOMETRY_LEN))
            {
                GeomLen = DbAdapter.Convert<double>(values[Feature.GEOMETRY_LEN]);
                Attributes.Remove(Feature.GEOMETRY_LEN);
            }
           

        }

        //! Create an feature using an OGR feature.
        internal Feature(OSGeo.OGR.Feature source, wkbGeometryType LayerGeometryType, bool calcAndLength, UIBase.Projection prj, 
            double buffer = 0.0d, int bufferQuadSegments = 2)
            : this()
        {
            // Projection is set first because CalcAreaAndLength, called below, picks its meter
            // conversion from it.
            this.Projection = prj;
            this.FID = source.GetFID();
             
            // Collects every geometry created on the way, so the finally block can dispose all of
            // them even when a step throws.
            var inputs = new List<Geometry>();
           
            // A feature without geometry skips all shaping and only gets its attributes.
            Geometry g = source.GetGeometryRef();
            if (g != null)
                g.SetMeasured(0); // remove measures
            inputs.Add(g);
            try
            {
                // The layer's dimensionality and multi-ness are read from the enum name. For
                // example, wkbMultiPolygon25D becomes "wkbmultipolygon25d", which is both 3D and
                // multi.
                string geomName = LayerGeometryType.ToString().ToLowerInvariant();
                bool layer3D = geomName.EndsWith("25d") || geomName.EndsWith("zm");
                bool layerMultigeom = geomName.Contains("multi"); // either multi polygon or multisurface
                
                if (g!=null)
                { 
                    // Buffering runs only for a nonzero distance, and a buffering failure is only
                    // traced, so the unbuffered geometry goes on.
                    if (buffer != 0.0)
                    {
                        try
                        {
                            // The geometry is made 2D before export, so the buffered result has no
                            // Z values.
                            g.FlattenTo2D();
                            byte[] b = new byte[g.WkbSize()];
                            g.ExportToWkb(b);
                            using (var gr = GEOS.Buffer(b, buffer, bufferQuadSegments))
                            {

                                Geometry bg = Geometry.CreateFromWkb(GEOS.GeosGemotryToWKB(gr));
                                inputs.Add(bg);
                                // The buffer replaces the geometry only if it has positive area;
                                // otherwise the original is kept, for example when a negative
                                // distance shrinks a polygon to nothing.
                                if (bg!=null && bg.Area() > 0.0)
                                {
                                    g = bg;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine("Failed to buffer feature  [FID=" + FID.ToString() + "]" + e.Message);
                        }
                    }

                    // The type is read from the current geometry, which may be the buffered one,
                    // and compared with the layer type.
                    wkbGeometryType gType = g.GetGeometryType();
                    string geomTypeName = gType.ToString().ToLowerInvariant();
                    bool lyr3D = geomTypeName.EndsWith("25d") || geomTypeName.EndsWith("zm");
                    bool isMultiGeom = geomTypeName.Contains("multi");// either multi polygon or multisurface
                    // Z is dropped when the feature's dimensionality differs from the layer's.
                    // Example: a wkbPolygon25D feature in a wkbPolygon layer gets flattened.
                    if (lyr3D ^ layer3D)
                    {
                        g.FlattenTo2D();
                    }
                    // Single geometries are forced to multipolygons in multi layers, and multi
                    // geometries to polygons in single layers; each result is tracked for
                    // disposal.
                    if (!isMultiGeom && layerMultigeom)
                    {

                        Geometry gmp = Ogr.ForceToMultiPolygon(g);
                        inputs.Add(gmp);
                        g = gmp;
                    }
                    else if (isMultiGeom && !layerMultigeom)
                    {
                        Geometry gp = Ogr.ForceToPolygon(g);
                        inputs.Add(gp);
                        g = gp;
                    }
                    // The type is read again after the coercion, so the part check below sees it.
                    gType = g.GetGeometryType();
                    geomTypeName = gType.ToString().ToLowerInvariant();

                    // fGeom is used only for area and length; the stored WKB and bounding box
                    // still come from the whole geometry g.
                    Geometry fGeom = g;
                    if (geomTypeName.Contains("multi") && g != null)
                    {
                        if ((gType == wkbGeometryType.wkbPolygon) ||
                            (gType == wkbGeometryType.wkbLineString) ||
                            (gType == wkbGeometryType.wkbPoint) ||
                            (gType == wkbGeometryType.wkbMultiPolygon) ||
                             gType == wkbGeometryType.wkbMultiPolygon25D ||
                            gType == wkbGeometryType.wkbMultiPolygonZM
                            )
                        {

                            // Of the listed types only the multipolygon variants contain "multi",
                            // so for them area and length come from the first polygon alone.
                            fGeom = g.GetGeometryRef(0);
                            inputs.Add(fGeom);
                        }
                    }

                    if (calcAndLength)
                    {
                        CalcAreaAndLength(fGeom);
                    }

                    // Called last, so the stored WKB reflects the buffering, flattening and
                    // coercion above.
                    SetGeometryAndBBox(g);

                }
            }
            finally { 
                // This also disposes the geometry obtained from the OGR feature itself.
                foreach (var item in inputs)
                    if (item != null)
                        item.Dispose();
                inputs.Clear();
            }
         
            // Runs outside the try, so attributes are still read when there is no geometry.
            AppendAttributes(source);
        }
        #endregion


        #region -- [ Methods ] ---------------------------

        //! Get feature's height.
        internal Tuple<double, double>  GetMinMaxHeight(Geometry geom)
        {
            // Uses the 3D envelope, so Z is only meaningful before the geometry has been
            // flattened.
            using (var env = new Envelope3D())
            {
                geom.GetEnvelope3D(env);
                return new Tuple<double, double>(env.MinZ, env.MaxZ);
            }
        }

        //! Set feature's geometry and MBR.
        internal void SetGeometryAndBBox(Geometry geom, bool flatten2D = true)
        {
            // The envelope is read before flattening, so MinZ/MaxZ keep the original heights even
            // though the stored WKB is 2D.
            using (var env = new Envelope3D())
            {
                geom.GetEnvelope3D(env);
                this.MaxX = env.MaxX;
                this.MaxY = env.MaxY;
                this.MaxZ = env.MaxZ;
                this.MinX = env.MinX;
                this.MinY = env.MinY;
                this.MinZ = env.MinZ;
            }
            if(flatten2D)
                geom.FlattenTo2D();
            // WKB is always written little-endian (NDR).
            this.WKB = new byte[geom.WkbSize()];
            geom.ExportToWkb(this.WKB, wkbByteOrder.wkbNDR);
        }

        void CalcAreaAndLength(Geometry geom)
        {
            try
            {
                var wkb = new byte[geom.WkbSize()];
                geom.ExportToWkb(wkb);
                double geomLen = 0;
                double geomArea = 0;
                double areaInSqMeters = 0;
                double lenInMeters = 0;
                try
                {

                    // GEOS returns length and area in projection units; the steps below scale
                    // them.
                    using (var ggeom = GEOS.GEOSGeometry.CreateFromWkb(wkb))
                    {
                        geomLen = GEOS.GeosLength(ggeom);
                        geomArea = GEOS.GeosArea(ggeom);
                    }
                    // Ratios are taken at the envelope's middle latitude, so one pair of factors
                    // stands for the whole geometry.
                    using (var env = new Envelope())
                    {
                        geom.GetEnvelope(env);
                        double averageLat = (env.MaxY + env.MinY) / 2;

                        // Area scales by the X ratio times the Y ratio; with a planar projection
                        // both are 1 and the value stays in projection units.
                        var uppToMwRatioX = UppToMeterRatioX(averageLat);
                        var uppToMwRatioY = UppToMeterRatioY();
                        areaInSqMeters = geomArea * uppToMwRatioX * uppToMwRatioY;

                        // Width plus height of the box, a simple sum that weights the two axis
                        // factors by how much each axis spans.
                        double latSpan = env.MaxY - env.MinY;
                        double lonSpan = env.MaxX - env.MinX;
                        var bboxDiag = lonSpan + latSpan;

                        double lenFactor = 1;
                        // Example: spans of 2 (X) and 1 (Y) give a sum of 3, so the factor is 2/3
                        // of the X ratio plus 1/3 of the Y ratio. A box with almost no extent,
                        // such as a point, keeps a factor of 1 and avoids dividing by near zero.
                        if (bboxDiag > 10E-11)
                        {
                            double lonComponentFactor = lonSpan / bboxDiag;
                            double latComponentFactor = latSpan / bboxDiag;
                            lenFactor = (uppToMwRatioX * lonComponentFactor +
                                                        uppToMwRatioY * latComponentFactor);
                        }

                        lenInMeters = geomLen * lenFactor;

                    }

                }
                catch
                {
                    // fallback to ogr functions
                    try
                    {
                        // The fallback measures only the first sub-geometry, using OGR's own area
                        // and length.
                        var ogrGeom = geom.GetGeometryRef(0);
                        using (var env = new Envelope())
                        {
                            ogrGeom.GetEnvelope(env);
                            double averageLat = (env.MaxY + env.MinY) / 2;

                            var uppToMwRatioX = UppToMeterRatioX(averageLat);
                            var uppToMwRatioY = UppToMeterRatioY();
                            geomArea = ogrGeom.Area();
                            areaInSqMeters = geomArea * uppToMwRatioX * uppToMwRatioY;

                            geomLen = ogrGeom.Length();
                            double latSpan = env.MaxY - env.MinY;
                            double lonSpan = env.MaxX - env.MinX;
                            var bboxDiag = lonSpan + latSpan;

                            double lenFactor = 1;
                            if (bboxDiag > 10E-11)
                            {
                                double lonComponentFactor = lonSpan / bboxDiag;
                                double latComponentFactor = latSpan / bboxDiag;
                                lenFactor = (uppToMwRatioX * lonComponentFactor +
                                                            uppToMwRatioY * latComponentFactor);
                            }

                            lenInMeters = geomLen * lenFactor;
                        }
                    }
                    catch (Exception lce)
                    {
                        System.Diagnostics.Trace.WriteLine(
                                "Failed to re-calculate feature radius to " + this.FID.ToString() +
                                System.Environment.NewLine + lce.Message);
                    }

                }
                // If both attempts fail, these are the zero defaults or whatever was reached
                // before the exception.
                this.GeomArea = areaInSqMeters;
                this.GeomLen = lenInMeters;

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to calculate feature radius to " + this.FID.ToString() +
                    System.Environment.NewLine + e.Message);
            }
        }
        /// <summary>
        /// Delegates to GetMinPolygonMBR; note that it writes GeomArea.
        /// </summary>
        void CalcMBRRadiusXY(Geometry geom)
        {
            GetMinPolygonMBR(geom);
        }
        //! Get minimum bounding box.
        void GetMinPolygonMBR(Geometry geom)
        {
            // Exceptions are traced, leaving GeomArea as it was.
            try
            {
                using (var polygon = geom.GetGeometryRef(0))
                {
                    double averageLat = 0;

                    using (var env = new Envelope())
                    {
                        polygon.GetEnvelope(env);
                        averageLat = (env.MaxY + env.MinY) / 2;
                    }
                    // Points are read in 2D from the first sub-geometry.
                    int ptCount = polygon.GetPointCount();
                    var points = new List<double[]>(ptCount * 2);
                    for (int i = 0; i < ptCount; i++)
                    {
                        var pt = new double[2];
                        polygon.GetPoint_2D(i, pt);
                        points.Add(pt);
                    }
                    points.AddRange(points);
                    double currArea = double.MaxValue;
                    double cWidth = 0, cHeight = 0, cAngle = 0;

                    // Each edge from point i to i+1 in turn is tried as the base direction of a
                    // rotated bounding rectangle.
                    for (int i = 0; i < ptCount - 1; i++)
                    {
                        var startP = points[i];
                        var p2 = points[i + 1];
                        // Points are rotated by minus this edge angle around the edge start, so
                        // the edge lies on the X axis and the extents give an aligned rectangle.
                        var angle = Math.Atan2(p2[1] - startP[1], p2[0] - startP[0]);
                        var originX = points[i][0];
                        var originY = points[i][1];
                        var cos_t = Math.Cos(-angle);
                        var sin_t = Math.Sin(-angle);
                        var minProjectDistance = double.MaxValue;
                        var minOrthDistance = double.MaxValue;
                        var maxProjectDistance = double.MinValue;
                        var maxOrthDistance = double.MinValue;
                        for (int j = 0; j < ptCount; j++)
                        {
                            var dx = points[j][0] - originX;
                            var dy = points[j][1] - originY;

                            var x = cos_t * dx - sin_t * dy;
                            var y = sin_t * dx + cos_t * dy;
                            if (x < minProjectDistance)
                                minProjectDistance = x;
                            if (y < minOrthDistance)
                                minOrthDistance = y;
                            if (x > maxProjectDistance)
                                maxProjectDistance = x;
                            if (y > maxOrthDistance)
                                maxOrthDistance = y;

                        }
                        // Width runs along the edge and height across it; the smallest-area
                        // rectangle found so far is kept with its angle.
                        var width = Math.Abs(maxProjectDistance - minProjectDistance);
                        var height = Math.Abs(maxOrthDistance - minOrthDistance);
                        var area = width * height;
                        if (area < currArea)
                        {
                            currArea = area;
                            cWidth = width;
                            cHeight = height;
                            cAngle = angle;
                        }

                    }
                    // True only when the kept angle divided by 45 degrees is exactly an odd
                    // number; then width and height swap axes.
                    bool isHorizontal = Math.Abs(cAngle / ANG_45) % 2 == 1;

                    var axisY = isHorizontal ? cHeight : cWidth;
                    var axisX = isHorizontal ? cWidth : cHeight;

                    // Each axis is scaled with its own unit ratio, and GeomArea gets the shorter
                    // scaled axis.
                    axisX *= UppToMeterRatioX(averageLat);
                    axisY *= UppToMeterRatioY();
                    GeomArea = Math.Min(Math.Abs(axisX), Math.Abs(axisY));
                }

            }

            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to calculate feature radius to " + this.FID.ToString() +
                    System.Environment.NewLine + e.Message);
            }
        }
        const double ANG_45 = Math.PI / 4;
        const double Earth_ll_factor = 111319.49079327358;
        /// <summary>
        /// Meters per unit along X at a latitude in degrees; 1 for planar projections.
        /// </summary>
        double UppToMeterRatioX(double lat_y)
        {
            // The latitude is clamped just inside ±90 degrees so the cosine never reaches zero. At
            // 0 degrees the result is Earth_ll_factor divided by 1, the same as the Y ratio.
            double latitudeRad = ToRadians(Math.Max(-89.999999, Math.Min(lat_y, 89.999999)));

            // uno unidad latLon/2pi=perimetro de la tierra
            // Earth_ll_factor = perimetro de la tierra/360. obtengo la unidad360
            // unidad360/cos(latitud) = longitud del degree elipse WGS84
            if (!this.Projection.IsPlanar())
                return (Math.Cos(latitudeRad) * Earth_ll_factor) /
                            Math.Sqrt(1 - 0.00669437999014133 * Math.Sin(latitudeRad) * Math.Sin(latitudeRad));
            else
                return 1;
        }
        /// <summary>
        /// Meters per unit along Y, independent of latitude; 1 for planar projections.
        /// </summary>
        double UppToMeterRatioY()
        {


            if (!this.Projection.IsPlanar())
                return Earth_ll_factor;
            else
                return 1;
        }
        double ToRadians(double degree) { return degree * Math.PI / 180;  }
        //! Append OGR feature attributes to internal feature attributes dictionary.
        void AppendAttributes(OSGeo.OGR.Feature source)
        {
            // Every OGR field gets an entry, so the key set is the same for all features of a
            // layer.
            for (int i = 0; i < source.GetFieldCount(); i++)
            {
                string fieldName = String.Empty;
                using (FieldDefn fd = source.GetFieldDefnRef(i))
                    fieldName = fd.GetName();

                // Unset fields are stored as null rather than left out.
                if (source.IsFieldSet(i))
                    this.Attributes[fieldName] = GetValue(source, i);
                else
                    this.Attributes[fieldName] = null;
            }
        }

        //! Get OGR feature value in the correct type (OGR will always return a string representation of the value).
        object GetValue(OSGeo.OGR.Feature source, int i)
        {
            // Maps each OGR field type to the matching .NET value type.
            switch (source.GetFieldType(i))
            {
                case FieldType.OFTString: return source.GetFieldAsString(i);
                case FieldType.OFTDate:
                case FieldType.OFTTime:
                case FieldType.OFTDateTime:
                    int year, month, day, hour, minute;
                    float second;
                    int timezone;
                    source.GetFieldAsDateTime(i, out year, out month, out day, out hour, out minute, out second, out timezone);
                    // An all-zero date means no date: a time-only value maps to that time of day on
                    // DateTime.MinValue instead of throwing in the DateTime constructor.
                    if (year == 0 && month == 0 && day == 0)
                        return DateTime.MinValue.Add(new TimeSpan(0, hour, minute, (int)second, ((int)(second * 1000.0f)) % 1000));
                    else
                        return new DateTime(year, month, day, hour, minute, (int)second, ((int)(second * 1000.0f)) % 1000);

                // 32-bit integers come back as int and 64-bit as long, so readers of Attributes
                // must handle both types.
                case FieldType.OFTInteger: return source.GetFieldAsInteger(i);
                case FieldType.OFTInteger64: return source.GetFieldAsInteger64(i);
                case FieldType.OFTReal: return source.GetFieldAsDouble(i);
                // Binary fields are returned as OGR's string form, not as a byte array.
                case FieldType.OFTBinary: return source.GetFieldAsString(i);
                case FieldType.OFTWideString: return source.GetFieldAsString(i);
                
                // Any other field type, such as list types, yields null.
                default: return null;
            }
        }

        /// <summary>
        /// Parses WKT, drops Z and returns little-endian WKB, the same form that SetGeometryAndBBox
        /// stores by default.
        /// </summary>
        public static byte[] WKBFromWkt(string  wkt)
        {
            using (var gSource = Geometry.CreateFromWkt(wkt))
            {
                gSource.FlattenTo2D();
                var b = new byte[gSource.WkbSize()];
                gSource.ExportToWkb(b, wkbByteOrder.wkbNDR);
                return b;
            }
        }
        /// <summary>
        /// Same as WKBFromWkt, but the input is parsed as GML.
        /// </summary>
        public static byte[] WKBFromGml(string  gml)
        {
            using (var gSource = Geometry.CreateFromGML(gml))
            {
                gSource.FlattenTo2D();
                var b = new byte[gSource.WkbSize()];
                gSource.ExportToWkb(b, wkbByteOrder.wkbNDR);
                return b;
            }
        }
        #endregion
    }
}
