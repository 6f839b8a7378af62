// Stand-in for GDAL's C# bindings, namespace OSGeo.OGR: the classes and members this code base
// calls, each doing its work through GDAL's C API (GdalNative).
using System;
using static OSGeo.GdalNative;

namespace OSGeo.OGR
{
    public enum wkbGeometryType
    {
        wkbUnknown = 0,
        wkbPoint = 1,
        wkbLineString = 2,
        wkbPolygon = 3,
        wkbMultiPoint = 4,
        wkbMultiLineString = 5,
        wkbMultiPolygon = 6,
        wkbGeometryCollection = 7,
        wkbCircularString = 8,
        wkbCompoundCurve = 9,
        wkbCurvePolygon = 10,
        wkbMultiCurve = 11,
        wkbMultiSurface = 12,
        wkbNone = 100,
        wkbLinearRing = 101,
        wkbPointM = 2001,
        wkbLineStringM = 2002,
        wkbPolygonM = 2003,
        wkbMultiPointM = 2004,
        wkbMultiLineStringM = 2005,
        wkbMultiPolygonM = 2006,
        wkbGeometryCollectionM = 2007,
        wkbPointZM = 3001,
        wkbLineStringZM = 3002,
        wkbPolygonZM = 3003,
        wkbMultiPointZM = 3004,
        wkbMultiLineStringZM = 3005,
        wkbMultiPolygonZM = 3006,
        wkbGeometryCollectionZM = 3007,
        wkbPoint25D = unchecked((int)0x80000001),
        wkbLineString25D = unchecked((int)0x80000002),
        wkbPolygon25D = unchecked((int)0x80000003),
        wkbMultiPoint25D = unchecked((int)0x80000004),
        wkbMultiLineString25D = unchecked((int)0x80000005),
        wkbMultiPolygon25D = unchecked((int)0x80000006),
        wkbGeometryCollection25D = unchecked((int)0x80000007),
    }

    public enum wkbByteOrder
    {
        wkbXDR = 0,
        wkbNDR = 1,
    }

    public enum FieldType
    {
        OFTInteger = 0,
        OFTReal = 2,
        OFTString = 4,
        OFTWideString = 6,
        OFTBinary = 8,
        OFTDate = 9,
        OFTTime = 10,
        OFTDateTime = 11,
        OFTInteger64 = 12,
    }

    public static class Ogr
    {
        public static void RegisterAll()
        {
            OGRRegisterAll();
        }

        public static int GetDriverCount()
        {
            return OGRGetDriverCount();
        }

        /// <summary>Opens a vector data source; null when no driver can read it.</summary>
        public static DataSource Open(string path, int update)
        {
            IntPtr handle = OGROpen(Utf8(path), update, IntPtr.Zero);
            return handle == IntPtr.Zero ? null : new DataSource(handle);
        }

        /// <summary>A new multi-polygon made from a copy of the geometry; the argument stays as it is.</summary>
        public static Geometry ForceToMultiPolygon(Geometry geometry)
        {
            return Geometry.Own(OGR_G_ForceToMultiPolygon(OGR_G_Clone(geometry.Handle)));
        }

        /// <summary>A new polygon made from a copy of the geometry; the argument stays as it is.</summary>
        public static Geometry ForceToPolygon(Geometry geometry)
        {
            return Geometry.Own(OGR_G_ForceToPolygon(OGR_G_Clone(geometry.Handle)));
        }
    }

    public class DataSource : IDisposable
    {
        internal IntPtr Handle;

        internal DataSource(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>The layer belongs to the data source and lives as long as it does.</summary>
        public Layer GetLayerByIndex(int index)
        {
            IntPtr layer = OGR_DS_GetLayer(Handle, index);
            return layer == IntPtr.Zero ? null : new Layer(layer, this);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                OGR_DS_Destroy(Handle);
                Handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~DataSource()
        {
            Dispose();
        }
    }

    public class Layer : IDisposable
    {
        internal IntPtr Handle;
        private DataSource _owner;

        internal Layer(IntPtr handle, DataSource owner)
        {
            Handle = handle;
            _owner = owner;
        }

        public FeatureDefn GetLayerDefn()
        {
            return new FeatureDefn(OGR_L_GetLayerDefn(Handle), this);
        }

        /// <summary>The layer's own spatial reference (not a copy), or null when it has none.</summary>
        public OSR.SpatialReference GetSpatialRef()
        {
            IntPtr srs = OGR_L_GetSpatialRef(Handle);
            return srs == IntPtr.Zero ? null : new OSR.SpatialReference(srs, false);
        }

        public long GetFeatureCount(int force)
        {
            return OGR_L_GetFeatureCount(Handle, force);
        }

        public void ResetReading()
        {
            OGR_L_ResetReading(Handle);
        }

        public int SetNextByIndex(long index)
        {
            return OGR_L_SetNextByIndex(Handle, index);
        }

        /// <summary>The next feature, owned by the caller; null at the end of the layer.</summary>
        public Feature GetNextFeature()
        {
            IntPtr feature = OGR_L_GetNextFeature(Handle);
            return feature == IntPtr.Zero ? null : new Feature(feature);
        }

        public int GetExtent(Envelope extent, int force)
        {
            var envelope = new OGREnvelope3D();
            int error = OGR_L_GetExtent(Handle, ref envelope, force);
            extent.Set(envelope);
            return error;
        }

        /// <summary>The data source owns the layer: this only lets go of it.</summary>
        public void Dispose()
        {
            Handle = IntPtr.Zero;
            _owner = null;
        }
    }

    public class FeatureDefn : IDisposable
    {
        private IntPtr _handle;
        private object _owner;

        internal FeatureDefn(IntPtr handle, object owner)
        {
            _handle = handle;
            _owner = owner;
        }

        public wkbGeometryType GetGeomType()
        {
            return (wkbGeometryType)OGR_FD_GetGeomType(_handle);
        }

        public int GetFieldCount()
        {
            return OGR_FD_GetFieldCount(_handle);
        }

        public FieldDefn GetFieldDefn(int index)
        {
            return new FieldDefn(OGR_FD_GetFieldDefn(_handle, index), this);
        }

        /// <summary>The layer owns its definition: this only lets go of it.</summary>
        public void Dispose()
        {
            _handle = IntPtr.Zero;
            _owner = null;
        }
    }

    public class FieldDefn : IDisposable
    {
        private IntPtr _handle;
        private object _owner;

        internal FieldDefn(IntPtr handle, object owner)
        {
            _handle = handle;
            _owner = owner;
        }

        public string GetName()
        {
            return FromUtf8(OGR_Fld_GetNameRef(_handle));
        }

        public FieldType GetFieldType()
        {
            return (FieldType)OGR_Fld_GetType(_handle);
        }

        /// <summary>The layer definition owns the field definition: this only lets go of it.</summary>
        public void Dispose()
        {
            _handle = IntPtr.Zero;
            _owner = null;
        }
    }

    public class Feature : IDisposable
    {
        internal IntPtr Handle;

        internal Feature(IntPtr handle)
        {
            Handle = handle;
        }

        public long GetFID()
        {
            return OGR_F_GetFID(Handle);
        }

        /// <summary>The feature's own geometry (not a copy), or null.</summary>
        public Geometry GetGeometryRef()
        {
            IntPtr geometry = OGR_F_GetGeometryRef(Handle);
            return geometry == IntPtr.Zero ? null : new Geometry(geometry, false, this);
        }

        public int GetFieldCount()
        {
            return OGR_F_GetFieldCount(Handle);
        }

        public FieldDefn GetFieldDefnRef(int index)
        {
            return new FieldDefn(OGR_F_GetFieldDefnRef(Handle, index), this);
        }

        public bool IsFieldSet(int index)
        {
            return OGR_F_IsFieldSet(Handle, index) != 0;
        }

        public FieldType GetFieldType(int index)
        {
            return (FieldType)OGR_Fld_GetType(OGR_F_GetFieldDefnRef(Handle, index));
        }

        public string GetFieldAsString(int index)
        {
            return FromUtf8(OGR_F_GetFieldAsString(Handle, index));
        }

        public int GetFieldAsInteger(int index)
        {
            return OGR_F_GetFieldAsInteger(Handle, index);
        }

        public long GetFieldAsInteger64(int index)
        {
            return OGR_F_GetFieldAsInteger64(Handle, index);
        }

        public double GetFieldAsDouble(int index)
        {
            return OGR_F_GetFieldAsDouble(Handle, index);
        }

        public void GetFieldAsDateTime(int index, out int year, out int month, out int day, out int hour, out int minute, out float second, out int timeZone)
        {
            if (OGR_F_GetFieldAsDateTimeEx(Handle, index, out year, out month, out day, out hour, out minute, out second, out timeZone) == 0)
            {
                year = month = day = hour = minute = timeZone = 0;
                second = 0;
            }
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                OGR_F_Destroy(Handle);
                Handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~Feature()
        {
            Dispose();
        }
    }

    public class Geometry : IDisposable
    {
        internal IntPtr Handle;
        private readonly bool _owned;
        private object _owner;

        internal Geometry(IntPtr handle, bool owned, object owner)
        {
            Handle = handle;
            _owned = owned;
            _owner = owner;
        }

        internal static Geometry Own(IntPtr handle)
        {
            return handle == IntPtr.Zero ? null : new Geometry(handle, true, null);
        }

        public static Geometry CreateFromWkb(byte[] wkb)
        {
            Check(OGR_G_CreateFromWkb(wkb, IntPtr.Zero, out IntPtr geometry, wkb.Length), "WKB");
            return Own(geometry);
        }

        public static Geometry CreateFromWkt(string wkt)
        {
            byte[] text = Utf8(wkt);
            var pin = System.Runtime.InteropServices.GCHandle.Alloc(text, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                IntPtr cursor = pin.AddrOfPinnedObject();
                Check(OGR_G_CreateFromWkt(ref cursor, IntPtr.Zero, out IntPtr geometry), "WKT");
                return Own(geometry);
            }
            finally
            {
                pin.Free();
            }
        }

        public static Geometry CreateFromGML(string gml)
        {
            IntPtr geometry = OGR_G_CreateFromGML(Utf8(gml));
            if (geometry == IntPtr.Zero)
            {
                throw new ApplicationException("Could not read the geometry from GML.");
            }
            return Own(geometry);
        }

        private static void Check(int error, string format)
        {
            if (error != 0)
            {
                throw new ApplicationException("Could not read the geometry from " + format + " (OGR error " + error + ").");
            }
        }

        public void SetMeasured(int measured)
        {
            OGR_G_SetMeasured(Handle, measured);
        }

        public void FlattenTo2D()
        {
            OGR_G_FlattenTo2D(Handle);
        }

        public int WkbSize()
        {
            return OGR_G_WkbSize(Handle);
        }

        /// <summary>Writes big-endian (XDR) WKB, as GDAL's bindings do without a byte order.</summary>
        public int ExportToWkb(byte[] buffer)
        {
            return ExportToWkb(buffer, wkbByteOrder.wkbXDR);
        }

        public int ExportToWkb(byte[] buffer, wkbByteOrder byteOrder)
        {
            return OGR_G_ExportToWkb(Handle, (int)byteOrder, buffer);
        }

        public wkbGeometryType GetGeometryType()
        {
            return (wkbGeometryType)OGR_G_GetGeometryType(Handle);
        }

        /// <summary>A part of this geometry (not a copy), or null.</summary>
        public Geometry GetGeometryRef(int index)
        {
            IntPtr part = OGR_G_GetGeometryRef(Handle, index);
            return part == IntPtr.Zero ? null : new Geometry(part, false, this);
        }

        public double Area()
        {
            return OGR_G_Area(Handle);
        }

        public double Length()
        {
            return OGR_G_Length(Handle);
        }

        public void GetEnvelope(Envelope envelope)
        {
            var result = new OGREnvelope3D();
            OGR_G_GetEnvelope(Handle, ref result);
            envelope.Set(result);
        }

        public void GetEnvelope3D(Envelope3D envelope)
        {
            var result = new OGREnvelope3D();
            OGR_G_GetEnvelope3D(Handle, ref result);
            envelope.Set(result);
        }

        public int GetPointCount()
        {
            return OGR_G_GetPointCount(Handle);
        }

        public void GetPoint_2D(int index, double[] point)
        {
            point[0] = OGR_G_GetX(Handle, index);
            point[1] = OGR_G_GetY(Handle, index);
        }

        public double GetX(int index)
        {
            return OGR_G_GetX(Handle, index);
        }

        public double GetY(int index)
        {
            return OGR_G_GetY(Handle, index);
        }

        public double GetZ(int index)
        {
            return OGR_G_GetZ(Handle, index);
        }

        public int Transform(OSR.CoordinateTransformation transformation)
        {
            return OGR_G_Transform(Handle, transformation.Handle);
        }

        /// <summary>Destroys the geometry only when it is not a part of a feature or another geometry.</summary>
        public void Dispose()
        {
            if (_owned && Handle != IntPtr.Zero)
            {
                OGR_G_DestroyGeometry(Handle);
            }
            Handle = IntPtr.Zero;
            _owner = null;
            GC.SuppressFinalize(this);
        }

        ~Geometry()
        {
            Dispose();
        }
    }

    public class Envelope : IDisposable
    {
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }

        internal void Set(OGREnvelope3D envelope)
        {
            MinX = envelope.MinX;
            MaxX = envelope.MaxX;
            MinY = envelope.MinY;
            MaxY = envelope.MaxY;
        }

        public void Dispose()
        {
        }
    }

    public class Envelope3D : Envelope
    {
        public double MinZ { get; set; }
        public double MaxZ { get; set; }

        internal new void Set(OGREnvelope3D envelope)
        {
            base.Set(envelope);
            MinZ = envelope.MinZ;
            MaxZ = envelope.MaxZ;
        }
    }
}
