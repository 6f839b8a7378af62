// Stand-in for GDAL's C# bindings, namespace OSGeo.OSR: the spatial reference and coordinate
// transformation members this code base calls, each doing its work through GDAL's C API.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using static OSGeo.GdalNative;

namespace OSGeo.OSR
{
    public enum AxisMappingStrategy
    {
        OAMS_TRADITIONAL_GIS_ORDER = 0,
        OAMS_AUTHORITY_COMPLIANT = 1,
    }

    public class SpatialReference : IDisposable
    {
        internal IntPtr Handle;
        private readonly bool _owned;

        internal SpatialReference(IntPtr handle, bool owned)
        {
            Handle = handle;
            _owned = owned;
        }

        /// <summary>A spatial reference read from WKT; an empty text gives an empty one.</summary>
        public SpatialReference(string wkt) : this(OSRNewSpatialReference(IntPtr.Zero), true)
        {
            if (!string.IsNullOrEmpty(wkt))
            {
                // This stub reads any text OSRSetFromUserInput takes, such as an EPSG code or a
                // PROJ string. GDAL's bindings pass the text to OSRNewSpatialReference, which
                // reads only WKT.
                Check(OSRSetFromUserInput(Handle, Utf8(wkt)));
            }
        }

        public int ImportFromEPSG(int code)
        {
            return Check(OSRImportFromEPSG(Handle, code));
        }

        public void SetAxisMappingStrategy(AxisMappingStrategy strategy)
        {
            OSRSetAxisMappingStrategy(Handle, (int)strategy);
        }

        public SpatialReference Clone()
        {
            return new SpatialReference(OSRClone(Handle), true);
        }

        public int ExportToWkt(out string wkt, string[] options)
        {
            var pins = new List<GCHandle>();
            try
            {
                int error = OSRExportToWktEx(Handle, out IntPtr text, StringList(options, pins));
                wkt = TakeUtf8(text);
                return error;
            }
            finally
            {
                pins.ForEach(pin => pin.Free());
            }
        }

        public int ExportToProj4(out string proj4)
        {
            int error = OSRExportToProj4(Handle, out IntPtr text);
            proj4 = TakeUtf8(text);
            return error;
        }

        public string GetAuthorityCode(string key)
        {
            return WithKey(key, k => FromUtf8(OSRGetAuthorityCode(Handle, k)));
        }

        public string GetAuthorityName(string key)
        {
            return WithKey(key, k => FromUtf8(OSRGetAuthorityName(Handle, k)));
        }

        public string GetName()
        {
            return FromUtf8(OSRGetName(Handle));
        }

        public int IsGeographic()
        {
            return OSRIsGeographic(Handle);
        }

        public int StripVertical()
        {
            return Check(OSRStripVertical(Handle));
        }

        /// <summary>Metres per linear unit.</summary>
        public double GetLinearUnits()
        {
            return OSRGetLinearUnits(Handle, IntPtr.Zero);
        }

        /// <summary>Radians per angular unit.</summary>
        public double GetAngularUnits()
        {
            return OSRGetAngularUnits(Handle, IntPtr.Zero);
        }

        public double GetSemiMajor()
        {
            return OSRGetSemiMajor(Handle, out _);
        }

        private static T WithKey<T>(string key, Func<IntPtr, T> read)
        {
            if (key == null)
            {
                return read(IntPtr.Zero);
            }
            var pin = GCHandle.Alloc(Utf8(key), GCHandleType.Pinned);
            try
            {
                return read(pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
        }

        private static int Check(int error)
        {
            if (error != 0)
            {
                throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "OGR error {0} in a spatial reference.", error));
            }
            return error;
        }

        /// <summary>Releases the spatial reference only when it is not a layer's own.</summary>
        public void Dispose()
        {
            if (_owned && Handle != IntPtr.Zero)
            {
                OSRRelease(Handle);
            }
            Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        ~SpatialReference()
        {
            Dispose();
        }
    }

    public class CoordinateTransformation : IDisposable
    {
        internal IntPtr Handle;

        public CoordinateTransformation(SpatialReference source, SpatialReference target)
        {
            Handle = OCTNewCoordinateTransformation(source.Handle, target.Handle);
            if (Handle == IntPtr.Zero)
            {
                throw new ApplicationException("No coordinate transformation between these spatial references.");
            }
        }

        /// <summary>Transforms the first count points in place; false when a point could not be transformed.</summary>
        public bool TransformPoints(int count, double[] x, double[] y, double[] z)
        {
            return OCTTransform(Handle, count, x, y, z) != 0;
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                OCTDestroyCoordinateTransformation(Handle);
                Handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~CoordinateTransformation()
        {
            Dispose();
        }
    }
}
