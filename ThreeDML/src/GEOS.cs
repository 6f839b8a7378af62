/*
 * Wraps the GEOS C API for spatial predicates, overlays, buffers, area, length and centroids on
 * geometries given as WKB or WKT. Results come back as booleans, numbers, WKB byte arrays or owned
 * handles. Every wrapper method calls the reentrant _r entry points with a per-thread context
 * handle, created lazily the first time a thread needs one. Native geometries are wrapped in
 * SafeHandle subclasses whose release actions call the matching GEOS destroy function, so using
 * blocks free them. Overlay results are copied into managed arrays as WKB, and the native buffers
 * are freed with GEOSFree_r before the method returns.
 */
using OSGeo.OGR;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using static ThreeDML.GEOS;

namespace ThreeDML
{
    internal class GEOS
    {
        /// <summary>
        /// Off Windows the GEOS C API is Debian's libgeos_c.so.1, which DllImport("geos") does not
        /// find under that name.
        /// </summary>
        static GEOS()
        {
            // On Windows the default probing for the plain name "geos" is left in place.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The resolver covers every DllImport in this assembly. Returning IntPtr.Zero for
                // any other name lets the runtime fall back to its default probing, and
                // NativeLibrary.Load throws if the shared object cannot be found.
                NativeLibrary.SetDllImportResolver(typeof(GEOS).Assembly,
                    (name, assembly, path) => name == "geos" ? NativeLibrary.Load("libgeos_c.so.1") : IntPtr.Zero);
            }
        }

        /// <summary>
        /// Each thread gets its own GEOS context the first time it reads Value, so threads never
        /// share a context; null arguments mean no notice or error handlers are installed. The
        /// factory only runs on a Value read, after the static constructor has already registered
        /// the resolver.
        /// </summary>
        static ThreadLocal<GEOSContextHandle_t> GEOSContextHandle = new ThreadLocal<GEOSContextHandle_t>(() =>
        {
            return NativeMethods.initGEOS_r(IntPtr.Zero, IntPtr.Zero);
        });


        /// <summary>
        /// When a return type derives from SafeHandle, the marshaler creates it through its
        /// parameterless constructor and stores the returned pointer in it, so native results
        /// arrive already wrapped with their destroy action.
        /// </summary>
        class NativeMethods
        {
            const string DLLName = "geos";

            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSContextHandle_t initGEOS_r(IntPtr notice_function, IntPtr error_function);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void finishGEOS_r(IntPtr handle);

            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GEOSGeom_destroy_r(GEOSContextHandle_t handle, IntPtr g);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GEOSPreparedGeom_destroy_r(GEOSContextHandle_t handle, IntPtr g);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSGeomFromWKB_buf_r(GEOSContextHandle_t handle, byte[] wkb, int size);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSGeomFromWKT_r(GEOSContextHandle_t handle, string wkt);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSGetCentroid_r(GEOSContextHandle_t handle, GEOSGeometry g);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr GEOSGeomToWKB_buf_r(GEOSContextHandle_t handle, GEOSGeometry g, ref int size);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void GEOSFree_r(GEOSContextHandle_t handle, IntPtr buffer);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSIntersection(GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSDifference_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSUnion_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSSymDifference_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSIntersection_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSGeom_setPrecision_r(GEOSContextHandle_t handle, GEOSGeometry g1, double gridSize, int forceSnap);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSTouches(GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSTouches_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSCrosses(GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSCrosses_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSWithin(GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSWithin_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSOverlaps(GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSOverlaps_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSIntersects_r(GEOSContextHandle_t handle, GEOSGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSPreparedIntersects(GEOSPreparedGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSPreparedIntersects_r(GEOSContextHandle_t handle, GEOSPreparedGeometry g1, GEOSGeometry g2);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSPreparedGeometry GEOSPrepare_r(GEOSContextHandle_t handle, GEOSGeometry geosGeometry);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSArea_r(GEOSContextHandle_t handle, GEOSGeometry geosGeometry, ref double area);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern byte GEOSLength_r(GEOSContextHandle_t handle, GEOSGeometry geosGeometry, ref double length);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSBuffer_r(GEOSContextHandle_t handle, GEOSGeometry g, double distance, int quadrantSegments);
            [DllImport(DLLName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern GEOSGeometry GEOSBufferWithStyle_r(GEOSContextHandle_t handle, GEOSGeometry g, double width, int quadrantSegments, int endCapStyle, int joinStyle, double mitreLimit);
        }

        /// <summary>
        /// BufferWithStyle passes these to GEOSBufferWithStyle_r as their integer codes, so the
        /// numbers must keep matching GEOS's end cap numbering.
        /// </summary>
        public enum EndCapStyle
        {
            CAP_ROUND = 1,
            CAP_FLAT = 2,
            CAP_SQUARE = 3
        }

        /// <summary>
        /// The base class treats 0 and -1 as invalid, so a null pointer returned by a failed GEOS
        /// call becomes an invalid handle whose ReleaseHandle is never run. Passing true to the
        /// base constructor means disposal or finalization releases a valid pointer once.
        /// </summary>
        public class SafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            public Action<IntPtr> ReleaseAction { get; set; }
            public SafeHandle(Action<IntPtr> releaseAction) : base(true)
            {
                ReleaseAction = releaseAction;
            }

            protected override bool ReleaseHandle()
            {
                ReleaseAction(handle);
                return true;
            }
        }


        public class GEOSContextHandle_t : SafeHandle
        {
            /// <summary>
            /// finishGEOS_r tears down the context when this handle is disposed or finalized.
            /// </summary>
            public GEOSContextHandle_t() : base(h =>
            {
                NativeMethods.finishGEOS_r(h);
            })
            { }
        }

        public class GEOSGeometry : SafeHandle
        {
            public GEOSGeometry() : base(h =>
            {
                // The geometry is destroyed with the context of whichever thread runs the release,
                // read from the thread-local at that moment, which need not be the context that
                // created it.
                NativeMethods.GEOSGeom_destroy_r(GEOSContextHandle.Value, h);
            })
            { }

            /// <summary>
            /// Malformed WKB makes GEOS return null, which comes back as an invalid handle rather
            /// than an exception.
            /// </summary>
            public static GEOSGeometry CreateFromWkb(byte[] wkb)
            {
                return NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length);
            }
        }

        public class GEOSPreparedGeometry : SafeHandle
        {
            public GEOSPreparedGeometry() : base(h =>
            {
                NativeMethods.GEOSPreparedGeom_destroy_r(GEOSContextHandle.Value, h);
            })
            { }

            /// <summary>
            /// The prepared form refers to geom, so geom must stay alive for as long as the
            /// prepared handle is used.
            /// </summary>
            public static GEOSPreparedGeometry CreateFromGEOSGeometry(GEOSGeometry geom)
            {
                return NativeMethods.GEOSPrepare_r(GEOSContextHandle.Value, geom);
            }
        }

        /// <summary>
        /// OGR, not GEOS, parses the WKT here. The array is sized with WkbSize before ExportToWkb
        /// fills it, and the OGR geometry is disposed on return.
        /// </summary>
        static byte[] WkbFromWkt(string wkt)
        {
            using (var geom = Geometry.CreateFromWkt(wkt))
            {
                byte[] ret = new byte[geom.WkbSize()];
                geom.ExportToWkb(ret);
                return ret;
            }
        }

        public static bool Intersects(byte[] wkb, string wkt)
        {
            // The WKT goes through OGR to WKB so that both inputs take the WKB overload.
            return Intersects(wkb, WkbFromWkt(wkt));
        }

        public static bool Intersects(byte[] wkb, byte[] wkb2)
        {
            // Both native geometries live only for the predicate call and are destroyed when the
            // using blocks exit, even if Intersects throws.
            using (var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            using (var geom2 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb2, wkb2.Length))
            {
                return Intersects(geom, geom2);
            }
        }

        public static bool Intersects(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            // GEOS predicates return 1 for true, 0 for false and 2 when GEOS hit an internal
            // exception. Only 2 is turned into an exception; every other value except 1 reads as
            // false.
            var ret = NativeMethods.GEOSIntersects_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        public static bool Touches(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            // Same 1/0/2 convention as Intersects.
            var ret = NativeMethods.GEOSTouches_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        public static bool Crosses(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            var ret = NativeMethods.GEOSCrosses_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        public static bool Within(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            var ret = NativeMethods.GEOSWithin_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        /// <summary>
        /// Prepared variant: one prepared geometry can be tested against many others without
        /// rebuilding its internal indexes.
        /// </summary>
        public static bool Intersects(GEOSPreparedGeometry geom1, GEOSGeometry geom2)
        {
            var ret = NativeMethods.GEOSPreparedIntersects_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        /// <summary>
        /// Copies the native WKB buffer into managed memory and frees it; size is set by the call
        /// and the byte array is sized from it.
        /// </summary>
        public static byte[] GeosGemotryToWKB(GEOSGeometry g)
        {
            int size = 0;
            var ptr = NativeMethods.GEOSGeomToWKB_buf_r(GEOSContextHandle.Value, g, ref size);

            byte[] buffer = new byte[size];
            Marshal.Copy(ptr, buffer, 0, size);
            NativeMethods.GEOSFree_r(GEOSContextHandle.Value, ptr);
            return buffer;
        }

        public static double GeosArea(GEOSGeometry g)
        {
            double area = 0;
            // GEOSArea_r returns 0 on failure, so -1 is the failure sentinel; a real area is never
            // negative. A 2 by 3 rectangle gives 6, while a point or a line gives 0, not -1.
            if (NativeMethods.GEOSArea_r(GEOSContextHandle.Value, g, ref area) > 0)
            {
                return area;
            }

            return -1;
        }

        public static double GeosLength(GEOSGeometry g)
        {
            double length = 0;
            // Same sentinel as GeosArea. A polygon's length is its perimeter, so a triangle with
            // sides 3, 4 and 5 gives 12.
            if (NativeMethods.GEOSLength_r(GEOSContextHandle.Value, g, ref length) > 0)
            {
                return length;
            }

            return -1;
        }

        public static byte[] Difference(byte[] wkb, byte[] wkb2)
        {
            // Both parsed inputs are destroyed only after the other overload has copied the result
            // out as bytes.
            using (var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            using (var geom2 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb2, wkb2.Length))
            {
                return Difference(geom, geom2);
            }
        }

        /// <summary>
        /// The resulting geometry and the WKB buffer are both allocated by GEOS and released here;
        /// only the bytes copied into result reach the caller.
        /// </summary>
        public static byte[] Difference(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            // The difference geometry is owned here and destroyed when the method exits, after its
            // WKB has been copied.
            using var geom = NativeMethods.GEOSDifference_r(GEOSContextHandle.Value, geom1, geom2);
            int geomlength = 0;
            // geomlength receives the byte count of a buffer that GEOS allocated, which is why it
            // is released with GEOSFree_r on the same context.
            var ptr = NativeMethods.GEOSGeomToWKB_buf_r(GEOSContextHandle.Value, geom, ref geomlength);

            var result = new byte[geomlength];
            Marshal.Copy(ptr, result, 0, geomlength);
            NativeMethods.GEOSFree_r(GEOSContextHandle.Value, ptr);

            return result;
        }


        public static byte[] Union(byte[] wkb, byte[] wkb2)
        {
            using (var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            using (var geom2 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb2, wkb2.Length))
            {
                return Union(geom, geom2);
            }
        }

        public static byte[] Union(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            // Same export-and-free sequence as Difference, with GEOSUnion_r as the overlay.
            using var geom = NativeMethods.GEOSUnion_r(GEOSContextHandle.Value, geom1, geom2);
            int geomlength = 0;
            var ptr = NativeMethods.GEOSGeomToWKB_buf_r(GEOSContextHandle.Value, geom, ref geomlength);

            var result = new byte[geomlength];
            Marshal.Copy(ptr, result, 0, geomlength);
            NativeMethods.GEOSFree_r(GEOSContextHandle.Value, ptr);

            return result;
        }

        public static byte[] SymetricDifference(byte[] wkb, byte[] wkb2, double? gridSize = null)
        {
            using (var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            using (var geom2 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb2, wkb2.Length))
            {
                return SymetricDifference(geom, geom2, gridSize);
            }
        }

        /// <summary>
        /// A null gridSize runs the overlay on the inputs as given; otherwise both inputs are first
        /// snapped to the same grid.
        /// </summary>
        public static byte[] SymetricDifference(GEOSGeometry geom1, GEOSGeometry geom2, double? gridSize = null)
        {
            GEOSGeometry aGeom;
            GEOSGeometry bGeom;
            if (gridSize != null)
            {
                // setPrecision returns new geometries rounded to multiples of gridSize; with
                // gridSize 0.5, x = 1.3 becomes 1.5. The last argument, 1, is passed as the flags
                // value.
                aGeom = NativeMethods.GEOSGeom_setPrecision_r(GEOSContextHandle.Value, geom1, gridSize.Value, 1);
                bGeom = NativeMethods.GEOSGeom_setPrecision_r(GEOSContextHandle.Value, geom2, gridSize.Value, 1);
            } else
            {
                aGeom = geom1;
                bGeom = geom2;
            }

            // The overlay reads the snapped copies when gridSize is given, so both inputs lie on
            // one grid before the symmetric difference is taken.
            using var geom = NativeMethods.GEOSSymDifference_r(GEOSContextHandle.Value, aGeom, bGeom);
            // The snapped copies are this method's own.
            if (gridSize != null)
            {
                // These are disposed right after the overlay because only geom is needed for
                // export; geom1 and geom2 stay with the caller.
                aGeom.Dispose();
                bGeom.Dispose();
            }
            int geomlength = 0;
            var ptr = NativeMethods.GEOSGeomToWKB_buf_r(GEOSContextHandle.Value, geom, ref geomlength);

            var result = new byte[geomlength];
            Marshal.Copy(ptr, result, 0, geomlength);
            NativeMethods.GEOSFree_r(GEOSContextHandle.Value, ptr);

            return result;
        }

        public static byte[] Intersection(byte[] wkb, byte[] wkb2)
        {
            // result is declared outside the usings so the copied bytes outlive all three native
            // geometries.
            byte[] result = null;
            using (var geom1 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            using (var geom2 = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb2, wkb2.Length))
            {
                // This overload does the export inline instead of delegating to a GEOSGeometry
                // overload; the native result, its buffer and both inputs are still released in
                // the same order.
                using var geom = NativeMethods.GEOSIntersection_r(GEOSContextHandle.Value, geom1, geom2);
                int geomlength = 0;
                var ptr = NativeMethods.GEOSGeomToWKB_buf_r(GEOSContextHandle.Value, geom, ref geomlength);

                result = new byte[geomlength];
                Marshal.Copy(ptr, result, 0, geomlength);
                NativeMethods.GEOSFree_r(GEOSContextHandle.Value, ptr);
            }
            return result;
        }

        public static bool Overlaps(GEOSGeometry geom1, GEOSGeometry geom2)
        {
            // Same 1/0/2 convention as Intersects.
            var ret = NativeMethods.GEOSOverlaps_r(GEOSContextHandle.Value, geom1, geom2);
            if (ret == 2)
            {
                throw new Exception();
            }
            return ret == 1;
        }

        private static double[] GetCenteroid(GEOSGeometry geom)
        {
            // The centroid is a new GEOS point; it is written out as WKB and read back by OGR to
            // get its coordinates, and both objects are disposed on return.
            using (var centroid = NativeMethods.GEOSGetCentroid_r(GEOSContextHandle.Value, geom))
            using (var reader = Geometry.CreateFromWkb(GeosGemotryToWKB(centroid)))
            {
                // Returns x, y and z in that order. For a square with corners (0,0) and (2,2), x
                // and y come out as 1 and 1.
                return new double[] { reader.GetX(0), reader.GetY(0), reader.GetZ(0) };
            }

        }

        /// <summary>
        /// The caller owns the returned geometry and must dispose it. The parsed input is destroyed
        /// only after GEOS has built the buffer. nQuadSegs sets the number of segments per quarter
        /// circle, so 8 gives 32 segments around a buffered point.
        /// </summary>
        public static GEOSGeometry Buffer(byte[] wkb, double distance, int nQuadSegs)
        {
            using var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length);
            return NativeMethods.GEOSBuffer_r(GEOSContextHandle.Value, geom, distance, nQuadSegs);
        }

        public static GEOSGeometry BufferWithStyle(byte[] wkb, double distance, int nQuadSegs, EndCapStyle endCapStyle, int joinStyle, double mitreLimit)
        {
            using var geom = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length);
            // Only endCapStyle is converted, to its integer code; joinStyle and mitreLimit pass
            // through unchanged.
            return NativeMethods.GEOSBufferWithStyle_r(GEOSContextHandle.Value, geom, distance, nQuadSegs, (int)endCapStyle, joinStyle, mitreLimit);
        }

        public static double[] GetCenteroid(byte[] wkb)
        {
            // A null input returns null instead of throwing; an empty array still goes on to GEOS.
            if (wkb == null)
            {
                return null;
            }

            using (var reader = NativeMethods.GEOSGeomFromWKB_buf_r(GEOSContextHandle.Value, wkb, wkb.Length))
            {
                return GetCenteroid(reader);
            }
        }
        public static double[] GetCenteroid(string wkt)
        {
            if (wkt == null)
            {
                return null;
            }

            // GEOS parses the WKT itself here, unlike WkbFromWkt, which uses OGR.
            using (var geom = NativeMethods.GEOSGeomFromWKT_r(GEOSContextHandle.Value, wkt))
            {
                return GetCenteroid(geom);
            };
        }
    }
}
