/*
 * Reads FBX and IFC models through a native loader library and presents each model node as a
 * point-type feature. A feature's attributes are the node name, the loader's per-node properties
 * and a model reference of the form path|index, and its geometry is null. The constructor opens a
 * loader handle and registers it in a static list; Dispose and CloseAllHandles both work on that
 * list under a lock on it. GetAttributes supplies the column names that GetEnumerator pairs with
 * the property values it fetches for each node. Bounding boxes are cached statically per file
 * path, and GetPivot asks the loader, or the file directly, for a geographic position.
 */
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UIBase;

namespace ThreeDML.FeatureLayer
{
    public class FbxParser : IFeatureLayerParser
    {
        /// <summary>
        /// Owns one native loader, filled in by the marshaller through the ref argument of
        /// BimCreateFbxLoader; on dispose or finalisation ReleaseHandle passes the pointer to
        /// BimDestroyLoader, and a value of zero or -1 counts as invalid, so no release happens for
        /// it.
        /// </summary>
        class BimSafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            public BimSafeHandle() : base(true) { }
            protected override bool ReleaseHandle()
            {
                NativeMethods.BimDestroyLoader(handle);
                return true;
            }
        }

        /// <summary>
        /// Entry points of the BimLoader library, all cdecl with UTF-16 strings; for the BStr
        /// return values the marshaller builds a managed string and frees the native one.
        /// </summary>
        class NativeMethods
        {
            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern int BimCreateFbxLoader(string filename, string BimAttribXml, uint LoadFlags, ref BimSafeHandle handle);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void BimDestroyLoader(IntPtr handle);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern int BimGetPropertiesCount(BimSafeHandle handle);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern VarEnum BimGetPropertyType(BimSafeHandle handle, int index);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string BimGetPropertyName(BimSafeHandle handle, int index);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern int BimGetNodesCount(BimSafeHandle handle);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string BimGetNodeName(BimSafeHandle handle, int nodeIndex);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string BimGetNodeProperty(BimSafeHandle handle, int nodeIndex, int propIndex);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void BimGetNodePoint(BimSafeHandle handle, int nodeIndex, double[] points);

            /// <summary>
            /// Fills three values each into min and max, which GetBBox reads at indices 0 to 2 as
            /// X, Y and Z.
            /// </summary>
            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern int BimGetApproxBBox(BimSafeHandle handle, double[] min, double[] max);

            /// <summary>
            /// Returns a WKT string and fills the ref coordinates; GetPivot treats a nonzero Have
            /// flag as marking the matching coordinate valid.
            /// </summary>
            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string BimGetGeoLocation(BimSafeHandle handle, double Scale, ref double X, ref double Y, ref double Height, ref int HaveX, ref int HaveY, ref int HaveHeight);

            [DllImport("BimLoader", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string BimGetGeoLocationFromFile(string filename, double Scale, ref double X, ref double Y, ref double Height, ref int HaveX, ref int HaveY, ref int HaveHeight);

            private NativeMethods() { }
        }

        /// <summary>
        /// Handles opened by any parser instance, kept so CloseAllHandles can release them
        /// together; the list object itself serves as the lock.
        /// </summary>
        private static List<BimSafeHandle> openBimHandles = new List<BimSafeHandle>();
        /// <summary>
        /// Approximate boxes keyed by file path and shared by all instances, so a second parser on
        /// the same path reuses the first box without asking the loader.
        /// </summary>
        private static Dictionary<string, Box3D> bimBBoxes = new Dictionary<string, Box3D>();

        private log4net.ILog _log = UIBase.Logger.CreateLoggerForCurrentClass();
        private object _lock = new object();

        private BimSafeHandle Handle;
        private string Path { get; set; }
        private Projection Projection { get; set; }
        public ResumeInfo ResumeInfo { get; set; }


        private Task _ProducerTask;

        private BlockingCollection<Feature> _Results = new BlockingCollection<Feature>(new ConcurrentQueue<Feature>(), Configuration3DML.Instance.MeshConversion_MaxDegreeOfParallelism);

        /// <summary>
        /// Passes palettePath to the loader as its attribute XML argument, with load flags 0. A
        /// nonzero result throws: -50003 has its own message and any other code gets the generic
        /// cannot-open message. The handle joins the shared list only after a successful open, and
        /// a null projection becomes Projection.Unknown.
        /// </summary>
        public FbxParser(string path, Projection projection = null, string palettePath=null)
        {
            Path = path;
            if (!File.Exists(Path))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FileNotFound, Path));
            }
            // File.Exists is false for a null path, so the default call closes nothing; with an
            // existing palette file every handle in the shared list is disposed and the list
            // emptied first.
            if (File.Exists(palettePath))
            {
                CloseAllHandles();
            }
            Handle = new BimSafeHandle();
            int result = NativeMethods.BimCreateFbxLoader(Path, palettePath, 0, ref Handle);
            if (result != 0)
            {
                if (result == -50003) throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FeatureParser_2x2_not_supported, Path));
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FeatureParser_CanNotOpenFile, Path));
            }
            ResumeInfo = new ResumeInfo();
            Projection = projection ?? Projection.Unknown;
            lock (openBimHandles)
            {
                openBimHandles.Add(Handle);
            }
        }

        public Projection GetProjection()
        {
            return Projection;
        }

        public long GetFeatureCount()
        {
            return NativeMethods.BimGetNodesCount(Handle);
        }

        public GeometryType GetGeometryType()
        {
            return GeometryType.Point;
        }

        /// <summary>
        /// Takes the handle out of the shared list and releases the native loader.
        /// </summary>
        public void Dispose()
        {
            lock (openBimHandles)
            {
                openBimHandles.Remove(Handle);
            }
            Handle.Dispose();
        }

        public double Buffer { get; set; }

        public int BufferQuadSegments { get; set; }

        /// <summary>
        /// Resumes after the highest sequential id in ResumeInfo: with a maximum of 4 it starts at
        /// node 5 and reports 5 skipped. Nodes that ResumeInfo lists as completed are then skipped
        /// one at a time. The column list is materialised once and reused for every node.
        /// </summary>
        public virtual IEnumerator<Feature> GetEnumerator()
        {
            int limit = Configuration3DML.Instance.Shape_ParseLimit;
            int featureIndex = (int)ResumeInfo.GetMaxSequentialId() + 1;
            long featureCount = GetFeatureCount();
            List<Tuple<string, Type>> attributeNames = GetAttributes().ToList();
            ResumeInfo.ReportSkipped(featureIndex);

            for (; featureIndex < featureCount; featureIndex++)
            {
                if (ResumeInfo.GetCompletedId(featureIndex.ToString(CultureInfo.InvariantCulture)) != -1)
                {
                    ResumeInfo.ReportSkipped(1);
                    continue;
                }

                Dictionary<string, object> attributes = new Dictionary<string, object>();
                attributes["Name"] = NativeMethods.BimGetNodeName(Handle, featureIndex);

                // Starts at 1 because entry 0 is the "Name" column; native property indices are
                // one lower, so column 3 reads property 2.
                for (int i = 1; i < attributeNames.Count; i++)
                {
                    attributes[attributeNames[i].Item1] = NativeMethods.BimGetNodeProperty(Handle, featureIndex, i - 1);
                }
                // Identifies the node inside its file, e.g. model.fbx|7 for node 7.
                attributes["ModelPath"] = Path + "|" + featureIndex.ToString();
                attributes[Feature.FID_COLUMN] = featureIndex;
                attributes[Feature.GEOMETRY_COLUMN] = null;

                Feature feature = new Feature(attributes)
                {
                    Projection = Projection,
                };
                yield return feature;
                // Checked after the yield, so with a limit of 100 the node at index 100 is still
                // returned; -1 disables the limit, and skipped nodes never reach this check.
                if (limit != -1 && featureIndex >= limit)
                {
                    _log.Warn("Feature parsing limit reached. Breaking.");
                    yield break;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns six values, min X, Y, Z and then max X, Y, Z, unlike OGRParser's four-value
        /// extent; the loader is queried only on the first call for a path.
        /// </summary>
        public double[] GetBBox()
        {
            Box3D box;
            // The static cache is shared by every parser, so it is read and written under its lock.
            lock (bimBBoxes)
            {
                if (!bimBBoxes.ContainsKey(Path))
                {
                    double[] Min = new double[3];
                    double[] Max = new double[3];
                    NativeMethods.BimGetApproxBBox(Handle, Min, Max);
                    bimBBoxes[Path] = new Box3D
                    {
                        MinX = Min[0],
                        MinY = Min[1],
                        MinZ = Min[2],
                        MaxX = Max[0],
                        MaxY = Max[1],
                        MaxZ = Max[2],
                    };
                }
                box = bimBBoxes[Path];
            }
            return new double[] {
                    box.MinX, box.MinY, box.MinZ,
                    box.MaxX, box.MaxY, box.MaxZ
                };
        }

        /// <summary>
        /// Yields "Name" first, then one column per loader property with spaces replaced, e.g.
        /// "Fire Rating" becomes "Fire_Rating". Types are mapped lazily, so an unsupported property
        /// type throws only when enumeration reaches it.
        /// </summary>
        public IEnumerable<Tuple<string, Type>> GetAttributes()
        {
            yield return new Tuple<string, Type>("Name", typeof(string));
            int attributeCount = NativeMethods.BimGetPropertiesCount(Handle);
            for (int i = 0; i < attributeCount; i++)
            {
                yield return new Tuple<string, Type>(NativeMethods.BimGetPropertyName(Handle, i).Replace(" ", "_"), ToType(NativeMethods.BimGetPropertyType(Handle, i)));
            }
        }

        /// <summary>
        /// An empty path falls back to this parser's own file, and a path that does not exist
        /// yields null; UnitScale goes to the loader unchanged.
        /// </summary>
        public LayerPivot? GetPivot(string path = "", double UnitScale = 1)
        {
            LayerPivot oriPos = new LayerPivot();
            double X = 0, Y = 0, Height = 0;
            int haveX = 0, haveY = 0, haveHeight = 0;

            path = string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(Path) ? Path : path;

            if (!File.Exists(path))
            {
                return null;
            }

            // For another file, or with no open loader, the position is read straight from the
            // file on disk.
            if (Handle == null || path != Path)
            {
                oriPos.WKT = NativeMethods.BimGetGeoLocationFromFile(path, UnitScale, ref X, ref Y, ref Height, ref haveX, ref haveY, ref haveHeight);
            }
            else
            {
                oriPos.WKT = NativeMethods.BimGetGeoLocation(Handle, UnitScale, ref X, ref Y, ref Height, ref haveX, ref haveY, ref haveHeight);
            }
            // Coordinates without their flag become null rather than zero.
            oriPos.X = (haveX != 0) ? X : null;
            oriPos.Y = (haveY != 0) ? Y : null;
            oriPos.Height = haveHeight != 0 ? Height : null;
            return oriPos;
        }

        /// <summary>
        /// Only 32-bit integers, doubles and BSTR strings map to CLR types; any other variant type
        /// raises NotSupportedException naming it.
        /// </summary>
        static Type ToType(VarEnum type)
        {
            switch (type)
            {
                case VarEnum.VT_I4: return typeof(int);
                case VarEnum.VT_R8: return typeof(double);
                case VarEnum.VT_BSTR: return typeof(string);
                default: throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FeatureParser_AttributeTypeNotSupported, type));
            }
        }

        /// <summary>
        /// Disposes every registered handle and swaps in an empty list, so a later Dispose on one
        /// of those parsers removes nothing and its repeated SafeHandle dispose has no further
        /// effect.
        /// </summary>
        public static void CloseAllHandles()
        {
            lock (openBimHandles)
            {
                foreach (BimSafeHandle s in openBimHandles)
                {
                    s.Dispose();
                }
                openBimHandles = new List<BimSafeHandle>();
            }
        }
    }
}
