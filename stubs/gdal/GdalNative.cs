// Stand-in for GDAL's C# bindings: the entry points of GDAL's C API (Debian's libgdal) that the
// OSGeo.OGR and OSGeo.OSR classes beside this file call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace OSGeo
{
    internal static class GdalNative
    {
        private const string Lib = "libgdal.so.32";

        [StructLayout(LayoutKind.Sequential)]
        internal struct OGREnvelope3D
        {
            public double MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
        }

        // OGR
        [DllImport(Lib)] internal static extern void OGRRegisterAll();
        [DllImport(Lib)] internal static extern int OGRGetDriverCount();
        [DllImport(Lib)] internal static extern IntPtr OGROpen(byte[] name, int update, IntPtr driver);
        [DllImport(Lib)] internal static extern void OGR_DS_Destroy(IntPtr ds);
        [DllImport(Lib)] internal static extern IntPtr OGR_DS_GetLayer(IntPtr ds, int index);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetSpatialRef(IntPtr layer);
        [DllImport(Lib)] internal static extern long OGR_L_GetFeatureCount(IntPtr layer, int force);
        [DllImport(Lib)] internal static extern void OGR_L_ResetReading(IntPtr layer);
        [DllImport(Lib)] internal static extern int OGR_L_SetNextByIndex(IntPtr layer, long index);
        [DllImport(Lib)] internal static extern IntPtr OGR_L_GetNextFeature(IntPtr layer);
        [DllImport(Lib)] internal static extern int OGR_L_GetExtent(IntPtr layer, ref OGREnvelope3D envelope, int force);
        [DllImport(Lib)] internal static extern int OGR_FD_GetGeomType(IntPtr defn);
        [DllImport(Lib)] internal static extern int OGR_FD_GetFieldCount(IntPtr defn);
        [DllImport(Lib)] internal static extern IntPtr OGR_FD_GetFieldDefn(IntPtr defn, int index);
        [DllImport(Lib)] internal static extern IntPtr OGR_Fld_GetNameRef(IntPtr field);
        [DllImport(Lib)] internal static extern int OGR_Fld_GetType(IntPtr field);
        [DllImport(Lib)] internal static extern void OGR_F_Destroy(IntPtr feature);
        [DllImport(Lib)] internal static extern long OGR_F_GetFID(IntPtr feature);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_GetGeometryRef(IntPtr feature);
        [DllImport(Lib)] internal static extern int OGR_F_GetFieldCount(IntPtr feature);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_GetFieldDefnRef(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern int OGR_F_IsFieldSet(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern IntPtr OGR_F_GetFieldAsString(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern int OGR_F_GetFieldAsInteger(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern long OGR_F_GetFieldAsInteger64(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern double OGR_F_GetFieldAsDouble(IntPtr feature, int index);
        [DllImport(Lib)] internal static extern int OGR_F_GetFieldAsDateTimeEx(IntPtr feature, int index, out int year, out int month, out int day, out int hour, out int minute, out float second, out int tz);
        [DllImport(Lib)] internal static extern int OGR_G_CreateFromWkb(byte[] data, IntPtr srs, out IntPtr geometry, int size);
        [DllImport(Lib)] internal static extern int OGR_G_CreateFromWkt(ref IntPtr text, IntPtr srs, out IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_CreateFromGML(byte[] gml);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_Clone(IntPtr geometry);
        [DllImport(Lib)] internal static extern void OGR_G_DestroyGeometry(IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_ForceToMultiPolygon(IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_ForceToPolygon(IntPtr geometry);
        [DllImport(Lib)] internal static extern void OGR_G_SetMeasured(IntPtr geometry, int measured);
        [DllImport(Lib)] internal static extern void OGR_G_FlattenTo2D(IntPtr geometry);
        [DllImport(Lib)] internal static extern int OGR_G_WkbSize(IntPtr geometry);
        [DllImport(Lib)] internal static extern int OGR_G_ExportToWkb(IntPtr geometry, int byteOrder, byte[] buffer);
        [DllImport(Lib)] internal static extern int OGR_G_GetGeometryType(IntPtr geometry);
        [DllImport(Lib)] internal static extern IntPtr OGR_G_GetGeometryRef(IntPtr geometry, int index);
        [DllImport(Lib)] internal static extern double OGR_G_Area(IntPtr geometry);
        [DllImport(Lib)] internal static extern double OGR_G_Length(IntPtr geometry);
        [DllImport(Lib)] internal static extern void OGR_G_GetEnvelope(IntPtr geometry, ref OGREnvelope3D envelope);
        [DllImport(Lib)] internal static extern void OGR_G_GetEnvelope3D(IntPtr geometry, ref OGREnvelope3D envelope);
        [DllImport(Lib)] internal static extern int OGR_G_GetPointCount(IntPtr geometry);
        [DllImport(Lib)] internal static extern double OGR_G_GetX(IntPtr geometry, int index);
        [DllImport(Lib)] internal static extern double OGR_G_GetY(IntPtr geometry, int index);
        [DllImport(Lib)] internal static extern double OGR_G_GetZ(IntPtr geometry, int index);
        [DllImport(Lib)] internal static extern int OGR_G_Transform(IntPtr geometry, IntPtr transformation);

        // OSR
        [DllImport(Lib)] internal static extern IntPtr OSRNewSpatialReference(IntPtr wkt);
        [DllImport(Lib)] internal static extern void OSRRelease(IntPtr srs);
        [DllImport(Lib)] internal static extern IntPtr OSRClone(IntPtr srs);
        [DllImport(Lib)] internal static extern int OSRSetFromUserInput(IntPtr srs, byte[] definition);
        [DllImport(Lib)] internal static extern int OSRImportFromEPSG(IntPtr srs, int code);
        [DllImport(Lib)] internal static extern void OSRSetAxisMappingStrategy(IntPtr srs, int strategy);
        [DllImport(Lib)] internal static extern int OSRExportToWktEx(IntPtr srs, out IntPtr wkt, IntPtr[] options);
        [DllImport(Lib)] internal static extern int OSRExportToProj4(IntPtr srs, out IntPtr proj4);
        [DllImport(Lib)] internal static extern IntPtr OSRGetAuthorityCode(IntPtr srs, IntPtr key);
        [DllImport(Lib)] internal static extern IntPtr OSRGetAuthorityName(IntPtr srs, IntPtr key);
        [DllImport(Lib)] internal static extern IntPtr OSRGetName(IntPtr srs);
        [DllImport(Lib)] internal static extern int OSRIsGeographic(IntPtr srs);
        [DllImport(Lib)] internal static extern int OSRStripVertical(IntPtr srs);
        [DllImport(Lib)] internal static extern double OSRGetLinearUnits(IntPtr srs, IntPtr name);
        [DllImport(Lib)] internal static extern double OSRGetAngularUnits(IntPtr srs, IntPtr name);
        [DllImport(Lib)] internal static extern double OSRGetSemiMajor(IntPtr srs, out int error);
        [DllImport(Lib)] internal static extern IntPtr OCTNewCoordinateTransformation(IntPtr source, IntPtr target);
        [DllImport(Lib)] internal static extern void OCTDestroyCoordinateTransformation(IntPtr transformation);
        [DllImport(Lib)] internal static extern int OCTTransform(IntPtr transformation, int count, double[] x, double[] y, double[] z);
        [DllImport(Lib)] internal static extern void VSIFree(IntPtr data);

        /// <summary>A string as the NUL-terminated UTF-8 bytes GDAL reads.</summary>
        internal static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes((text ?? string.Empty) + "\0");
        }

        /// <summary>A NUL-terminated UTF-8 string that GDAL owns; null for a null pointer.</summary>
        internal static string FromUtf8(IntPtr text)
        {
            if (text == IntPtr.Zero)
            {
                return null;
            }
            var bytes = new List<byte>();
            for (int i = 0; ; i++)
            {
                byte b = Marshal.ReadByte(text, i);
                if (b == 0)
                {
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                bytes.Add(b);
            }
        }

        /// <summary>A string GDAL allocated for the caller, freed after it is read.</summary>
        internal static string TakeUtf8(IntPtr text)
        {
            try
            {
                return FromUtf8(text);
            }
            finally
            {
                VSIFree(text);
            }
        }

        /// <summary>A NULL-terminated array of UTF-8 strings, kept alive by the returned handles.</summary>
        internal static IntPtr[] StringList(string[] items, List<GCHandle> pins)
        {
            if (items == null)
            {
                return null;
            }
            var list = new IntPtr[items.Length + 1];
            for (int i = 0; i < items.Length; i++)
            {
                var pin = GCHandle.Alloc(Utf8(items[i]), GCHandleType.Pinned);
                pins.Add(pin);
                list[i] = pin.AddrOfPinnedObject();
            }
            return list;
        }
    }
}
