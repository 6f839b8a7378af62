/*
 * Reads the first layer of a shapefile, SQLite or GeoPackage file through GDAL/OGR and yields each
 * row as a Feature with its geometry, attributes and the layer projection. The static constructor
 * registers OGR drivers, the instance constructor opens the data source read-only and records the
 * layer geometry type, and GetEnumerator resumes after the rows ResumeInfo already holds. The
 * projection comes from the layer's spatial reference on first request and is reused afterwards,
 * and it also converts the buffer distance before features are built.
 */
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UIBase;

namespace ThreeDML.FeatureLayer
{
    public class OGRParser : IFeatureLayerParser
    {
        /// <summary>
        /// Runs once before the type is first used; drivers are registered only when none are, so
        /// an existing registration is left as it is.
        /// </summary>
        static OGRParser()
        {
            if (Ogr.GetDriverCount() == 0)
            {
                Ogr.RegisterAll();
            }
        }
        private static log4net.ILog _log = Logger.CreateLoggerForCurrentClass();
        private static SWIGStringHelper _initHelper;

        private DataSource DataSource { get; set; }
        private Layer Layer { get; set; }
        private string Path { get; set; }
        private Projection Projection { get; set; }
        public ResumeInfo ResumeInfo { get; set; }
        private OSGeo.OGR.wkbGeometryType GeometryTypeCore { get; set; }
        public double Buffer { get; set; }
        public int BufferQuadSegments
        {
            get { return _BufferQuadSegments; }
            set { _BufferQuadSegments = value; }
        }

        private int _BufferQuadSegments = Configuration3DML.Instance.BufferQuadSegments;

        public OGRParser(string path, Projection projection = null)
        {
            Path = path;
            if (!File.Exists(Path))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FileNotFound, Path));
            }
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // Any other extension leaves DataSource null and falls into the cannot-open exception;
            // update flag 0 opens read-only.
            if (extension == ".shp" ||
                extension == ".sqlite" ||
                extension == ".gpkg")
            {
                DataSource = Ogr.Open(Path, 0);
            }
            if (DataSource == null)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FeatureParser_CanNotOpenFile, Path));
            }
            // Only layer 0 is read; further layers in a GeoPackage or SQLite file are ignored.
            Layer = DataSource.GetLayerByIndex(0);
            using (FeatureDefn layerDefinition = Layer.GetLayerDefn())
            {
                GeometryTypeCore = layerDefinition.GetGeomType();
            }
            Projection = projection;
            ResumeInfo = new ResumeInfo();
        }

        /// <summary>
        /// Caches its first answer: a constructor projection wins, otherwise the layer's WKT, and a
        /// missing reference or failed export gives Projection.Unknown.
        /// </summary>
        public Projection GetProjection()
        {
            if (Projection == null)
            {
                using (SpatialReference spatialReference = Layer.GetSpatialRef())
                {
                    string projectionString = string.Empty;
                    if (spatialReference == null || spatialReference.ExportToWkt(out projectionString, null) != 0)
                    {
                        Projection = Projection.Unknown;
                        return Projection;
                    }
                    Projection = new Projection(projectionString, isTemporary: false);
                }
            }
            return Projection;
        }

        public long GetFeatureCount()
        {
            // Passing 1 forces OGR to count rows even when the driver has no cheap count.
            return Layer.GetFeatureCount(1);
        }

        public GeometryType GetGeometryType()
        {
            OSGeo.OGR.wkbGeometryType type = GeometryTypeCore;
            // A negative value has its high bit set; adding 0x80000000 clears it, e.g. 0x80000001
            // (-2147483647) becomes 1.
            if ((int)type < 0) type = (OSGeo.OGR.wkbGeometryType)(int)(0x80000000L + (int)type);
            return (GeometryType)type;
        }

        public void Dispose()
        {
            if (Layer != null)
            {
                Layer.Dispose();
            }
            Layer = null;
            if (DataSource != null)
            {
                DataSource.Dispose();
            }
            DataSource = null;
        }

        public virtual IEnumerator<Feature> GetEnumerator()
        {
            int limit = Configuration3DML.Instance.Shape_ParseLimit;
            // ResetReading then SetNextByIndex places the cursor at the resume point: with a
            // maximum sequential id of 9 reading starts at row 10 and 10 rows are reported
            // skipped.
            Layer.ResetReading();
            OSGeo.OGR.Feature feature;
            int FeatureOrder = (int)ResumeInfo.GetMaxSequentialId() + 1;
            ResumeInfo.ReportSkipped(FeatureOrder);
            Layer.SetNextByIndex(FeatureOrder);
            double[] bbox = GetBBox();
            int cnt = FeatureOrder;

            var prj = GetProjection();
            // The buffer is divided by the projection's mpp: Buffer 10 with an mpp of 2 gives 5,
            // and a zero mpp is treated as 1 so the division is defined.
            double mpp = prj.GetMpp(0, 0, 1);
            if (mpp == 0) mpp = 1;
            var localBuff = Buffer / mpp;

            while (Layer != null && (feature = Layer.GetNextFeature()) != null)
            {
                // The native OGR feature is disposed once the consumer moves past the yield.
                using (feature)
                {
                    cnt++;
                    var fid = feature.GetFID();
                    // Completion is looked up by OGR FID, while the start position uses the row
                    // index.
                    if (ResumeInfo.GetCompletedId(fid.ToString(CultureInfo.InvariantCulture)) != -1)
                    {
                        ResumeInfo.ReportSkipped(1);
                        continue;
                    }
                    Feature item = new Feature(feature, GeometryTypeCore, true, prj, localBuff, BufferQuadSegments);
                    yield return item;
                }
                // cnt counts each row read from the resume point, but skipped rows continue before
                // this check, so only emitted rows can end the loop; -1 means no limit.
                if (limit != -1 && cnt >= limit)
                {
                    _log.Warn("Shape parsing limit reached. Breaking.");
                    yield break;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public LayerPivot? GetPivot(string path = "", double UnitScale = 1)
        {
            return null;
        }

        /// <summary>
        /// Returns four values, MinX, MinY, MaxX, MaxY, from the forced layer extent, with no Z
        /// range.
        /// </summary>
        public double[] GetBBox()
        {
            using (Envelope env = new Envelope())
            {
                Layer.GetExtent(env, 1);
                return new double[] { env.MinX, env.MinY, env.MaxX, env.MaxY };
            }
        }


        /// <summary>
        /// Field definitions are read lazily, so an unsupported field type throws only when
        /// enumeration reaches it.
        /// </summary>
        public IEnumerable<Tuple<string, Type>> GetAttributes()
        {
            using (FeatureDefn layerDefinition = Layer.GetLayerDefn())
            {
                for (int i = 0; i < layerDefinition.GetFieldCount(); i++)
                {
                    using (FieldDefn fieldDef = layerDefinition.GetFieldDefn(i))
                    {
                        yield return new Tuple<string, Type>(fieldDef.GetName(), ToType(fieldDef.GetFieldType()));
                    }
                }
            }
        }

        /// <summary>
        /// Date and time fields map to DateTime and binary fields to string; list types and any
        /// other type throw NotSupportedException.
        /// </summary>
        static Type ToType(OSGeo.OGR.FieldType type)
        {
            switch (type)
            {
                case OSGeo.OGR.FieldType.OFTDate:
                case OSGeo.OGR.FieldType.OFTTime:
                case OSGeo.OGR.FieldType.OFTDateTime:
                    return typeof(DateTime);
                case OSGeo.OGR.FieldType.OFTInteger: return typeof(int);
                case OSGeo.OGR.FieldType.OFTInteger64: return typeof(long);
                case OSGeo.OGR.FieldType.OFTReal: return typeof(double);
                case OSGeo.OGR.FieldType.OFTString:
                case OSGeo.OGR.FieldType.OFTWideString:
                case OSGeo.OGR.FieldType.OFTBinary:
                    return typeof(string);
                default: throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FeatureParser_AttributeTypeNotSupported, type));
            }
        }
    }
}
