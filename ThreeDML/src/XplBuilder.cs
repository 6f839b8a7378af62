/*
 * Turns mesh indexes into converted meshes. Unclassified .elmerio or .xpl3 meshes with no
 * reprojection are returned as raw bytes. Every other index becomes a ModelGeo3DML describing
 * placement and projections, which is passed to the native engine; for .elmerio sources the mesh
 * bytes are read from a SQLite project. Each native result becomes a new Index and Mesh. The
 * database and its single project are opened by the first .elmerio index and reused until
 * InitState. A builder holds one engine reference from construction to Dispose, and
 * Convert2XPLCore holds another around each native call.
 */
namespace ThreeDML
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Globalization;
    using ThreeDML.Db;
    using UIBase;

    internal class XplBuilder : IXplBuilder, IDisposable
    {
        private bool disposed;
        private bool _Is3DMLSource, _Is3DMLOpened;
        /// <summary>
        /// Passed by ref to every native conversion; the settings constructor replaces the
        /// defaults.
        /// </summary>
        private Loader3DSettings Loader3DSettings = Loader3DSettings.Defaults();
        private ConcurrentDictionary<string, CacheData> Cache = new ConcurrentDictionary<string, CacheData>();
        private string _ELMERIOPath = "";
        private char[] _ELMERIOPathSep = new char[] { ';' };
        private DbDriver _dbDriver;
        private Project3DMLRepository _dbReader;
        private Project3DML _Project;
        /// <summary>
        /// Running total of uncategorized triangles over every conversion made by this builder; it
        /// is never reset.
        /// </summary>
        public uint UncategorizedPolygons { get; private set; }

        /// <summary>
        /// Chains to the parameterless constructor, so the engine reference is taken before the
        /// settings are stored.
        /// </summary>
        public XplBuilder(Loader3DSettings settings) : this()
        {
            Loader3DSettings = settings;
        }

        public XplBuilder()
        {
            Terra3DMLInitialize.Initialize();
        }

        /// <summary>
        /// Lets the next .elmerio index reopen the database and reread its project.
        /// </summary>
        public void InitState()
        {
            _Is3DMLOpened = false;
        }
        public bool CanRecalculateResolution { get { return true; } }

        private class CacheData
        {
            public byte[][] Result { get; set; }
            public double Resolution { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MinZ { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            public double MaxZ { get; set; }
        }

        /// <summary>
        /// Returns one entry for a skipped index or for the raw fast path, and otherwise one entry
        /// per native output model, which may be several.
        /// </summary>
        public IList<IndexAndMesh> Convert2XPL(Index index, Projection targetProjection = null)
        {
            // The skipped index is still returned, with null mesh data, so callers keep one entry
            // per input.
            if (index.Skip)
            {
                return new List<IndexAndMesh> { new IndexAndMesh { Index = index, Mesh = new Mesh { Data = null } } };
            }

            // Recomputed for every index, while the opened database is kept until InitState; a
            // later .elmerio path is read from the first opened file.
            _Is3DMLSource = !string.IsNullOrEmpty(index.MeshPath) && index.MeshPath.EndsWith(".elmerio", StringComparison.OrdinalIgnoreCase);

            if (_Is3DMLSource && !_Is3DMLOpened)
            {
                _ELMERIOPath = index.MeshPath;
                _dbDriver = DbDriver.SQLite(_ELMERIOPath);
                _dbReader = new Project3DMLRepository(_dbDriver);
                _Project = Get1stProject(_dbReader);
                _Is3DMLOpened = true;
            }
            // Fast path: an unclassified .elmerio or .xpl3 mesh with no reprojection is passed
            // through as raw bytes without calling the engine.
            if ((_Is3DMLSource && _Is3DMLOpened) || (!string.IsNullOrEmpty(index.MeshPath) && index.MeshPath.EndsWith(".xpl3", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (index.Classification.Count == 0)
                {
                    // A null target means the mesh keeps its source projection, so no conversion
                    // is needed.
                    if (index.Projection == targetProjection || targetProjection == null)
                    {
                        byte[] resultData = null;
                        try
                        {
                            if (_Is3DMLSource)
                            {
                                resultData = _dbReader.GetMesh(_Project, index.MeshId).GetAwaiter().GetResult();
                            }
                            else
                            {
                                resultData = File.ReadAllBytes(index.MeshPath);
                            }

                        }
                        catch
                        {
                            // A read failure is only logged, with the code -57. resultData stays
                            // null, and the index is returned with a null mesh.
                            _log.WarnSL(string.Format(CultureInfo.CurrentCulture, Properties.Strings.XplBuilder_Error, index.MeshPath, -57));
                        }

                        return new List<IndexAndMesh> { new IndexAndMesh { Index = index, Mesh = new Mesh { Data = resultData } } };
                    }
                }
            }

            _log.DebugFormat("Reproject {0}.\r\nSource Projection:\r\n{1}\r\n\r\nDestination Projection:\r\n{2}", index.MeshPath, index.Projection, targetProjection);

            // Source and target projections go to the engine as BSTR copies of their WKT text; a
            // null target is sent as a zero pointer.
            var modelGeo3DML = new ModelGeo3DML
            {
                CenterX = index.CenterX,
                CenterY = index.CenterY,
                CenterZ = index.CenterZ,
                Yaw = index.Yaw,
                Pitch = index.Pitch,
                Roll = index.Roll,
                ScaleX = index.ScaleX,
                ScaleY = index.ScaleY,
                ScaleZ = index.ScaleZ,
                SourceProjection = Marshal.StringToBSTR(index.Projection.WKT),
                TargetProjection = targetProjection == null ? IntPtr.Zero : Marshal.StringToBSTR(targetProjection.WKT),
            };

            if (_Is3DMLSource && _Is3DMLOpened)
            {
                byte[] data;
                // A MeshId of -1 sends an empty model buffer, so AllocHGlobal below receives a
                // size of 0.
                if (index.MeshId != -1)
                {
                    data = _dbReader.GetMesh(_Project, index.MeshId).GetAwaiter().GetResult();
                }
                else
                {
                    data = new byte[0];
                }
                int dataSize = data.Length;
                // Unmanaged copy for the native call; it is freed in the finally block below, after
                // all results are read.
                IntPtr ptr = Marshal.AllocHGlobal(dataSize);
                Marshal.Copy(data, 0, ptr, dataSize);
                modelGeo3DML.ModelData = ptr;
                modelGeo3DML.ModelDataLength = (uint)dataSize;
            }

            // A non-planar source with no target gets its own WKT as the target. TargetProjection
            // was zero here, so nothing is overwritten.
            if (!index.Projection.IsPlanar() && targetProjection == null)
            {
                modelGeo3DML.TargetProjection = Marshal.StringToBSTR(index.Projection.WKT);
            }

            try
            {
                using (var classificationList = new XplBuilderClassificationList(index.Classification, targetProjection))
                {
                    var result = new List<IndexAndMesh>();

                    // The results are enumerated lazily. The native output array stays allocated
                    // until this loop ends or exits, so each model must be copied within the loop
                    // body.
                    foreach (var modelOut in Convert2XPLCore(index.MeshPath, modelGeo3DML, classificationList))
                    {
                        UncategorizedPolygons += modelOut.UnCategorizedTrianglesCount;

                        var newIndex = new Index();
                        newIndex.Projection = targetProjection ?? index.Projection;
                        newIndex.PredictableItemUID = index.PredictableItemUID;
                        // Output UIDs get a suffix from the second model on. For an item "A" with
                        // three models: "A", "A_1", "A_2".
                        if (result.Count > 0)
                        {
                            newIndex.PredictableItemUID = newIndex.PredictableItemUID + "_" + result.Count.ToString();
                        }
                        newIndex.PredictableLayerUID = index.PredictableLayerUID;
                        newIndex.Source = index.Source;
                        newIndex.ParentId = index.ParentId;
                        newIndex.Id = index.Id;
                        newIndex.MeshPath = index.MeshPath;
                        // For .elmerio sources the index resolution and MinRange are carried over.
                        // XP3ModelOut2IndexAndMesh may still replace the resolution.
                        if (_Is3DMLSource && _Is3DMLOpened)
                        {
                            newIndex.Resolution = index.Resolution;
                            newIndex.MinRange = index.MinRange;
                        }

                        var outMesh = XP3ModelOut2IndexAndMesh(newIndex, modelOut);
                        // The source classification is copied only onto outputs for which the
                        // engine returned a bounding box.
                        if (outMesh.Index.CalculatedBBoxWKB != null)
                        {
                            newIndex.Classification = index.Classification;
                        }
                        result.Add(outMesh);
                    }

                    return result;
                }
            }
            finally
            {
                // Freed whether the conversion succeeded or threw.
                if ((_Is3DMLSource && _Is3DMLOpened) && modelGeo3DML.ModelData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(modelGeo3DML.ModelData);
                }
                modelGeo3DML.Dispose();
            }
        }

        /// <summary>
        /// Returns null when the database has no project, and throws when it has more than one
        /// unless the check is turned off.
        /// </summary>
        private Project3DML Get1stProject(Project3DMLRepository dbReader, bool multiProjectExistException = true)
        {
            var projects = dbReader.GetProjects();
            if (multiProjectExistException && projects.Count() > 1)
            {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, Properties.Strings.OneProjectInSQLite));
            }

            return projects.FirstOrDefault();
        }

        internal virtual IEnumerable<Model3DMLOut> Convert2XPLCore(string path, ModelGeo3DML modelGeo, XplBuilderClassificationList classificationList)
        {
            // As an iterator, this check runs at the first MoveNext, so a disposed builder yields
            // an empty sequence rather than throwing.
            if (disposed)
            {
                yield break;
            }

            path = path ?? string.Empty;
            classificationList = classificationList ?? new XplBuilderClassificationList(null, null);
            // Treated as unclassified only when the list holds exactly one entry and that entry
            // has no polygon.
            var noClassification = (classificationList.Count == 1) && (classificationList.AsArray()[0].PolygonWKB == IntPtr.Zero);
            int outArraySize = 0;
            IntPtr outArray = IntPtr.Zero;
            uint hr = 0;
            try
            {
                // Balanced by the Uninitialize in finally. Because this is an iterator, that
                // finally runs when enumeration completes or the enumerator is disposed.
                Terra3DMLInitialize.Initialize();
                if (path.EndsWith(".elmerio", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For .elmerio the model bytes travel in modelGeo, so no file path is passed.
                    hr = NativeMethods.Terra3DMLConvert2XPLMulti("", modelGeo, noClassification, classificationList.AsArray(), classificationList.Count, ref Loader3DSettings, out outArray, out outArraySize);
                }
                else
                {
                    hr = NativeMethods.Terra3DMLConvert2XPLMulti(path, modelGeo, noClassification, classificationList.AsArray(), classificationList.Count, ref Loader3DSettings, out outArray, out outArraySize);
                }

                // A nonzero result is only logged; whatever array the engine returned is still
                // read.
                if (hr != 0)
                {
                    _log.Warn(string.Format(CultureInfo.CurrentCulture, Properties.Strings.XplBuilder_Error, path, hr));
                }

                int structSize = Marshal.SizeOf(typeof(Model3DMLOut));

                IntPtr arrayPointer = outArray;
                // Steps through the native array by struct size. With a size of 48 bytes, element
                // 2 is read at outArray + 96.
                for (int i = 0; i < outArraySize; i++)
                {
                    var node = (Model3DMLOut)Marshal.PtrToStructure(arrayPointer, typeof(Model3DMLOut));

                    yield return node;

                    arrayPointer = IntPtr.Add(arrayPointer, structSize);
                }
            }
            finally
            {
                if (outArray != IntPtr.Zero)
                {
                    // Frees the whole output array, including the streams and boxes the yielded
                    // structs point to.
                    NativeMethods.Terra3DMLReleaseXplMulti(outArray, outArraySize);
                }

                Terra3DMLInitialize.Uninitialize();
            }
        }

        private static IndexAndMesh XP3ModelOut2IndexAndMesh(Index index, Model3DMLOut modelOut)
        {
            // With no mesh info, every field stays zero, so the center and the box offsets become
            // 0.
            MeshInfo3DML meshInfo3DML = default(MeshInfo3DML);
            if (modelOut.MeshInfo != IntPtr.Zero)
            {
                meshInfo3DML = (MeshInfo3DML)Marshal.PtrToStructure(modelOut.MeshInfo, typeof(MeshInfo3DML));
            }
            byte[] stream = null;
            // Copies the native buffers into managed arrays, so the mesh outlives the native
            // release in Convert2XPLCore.
            if (modelOut.stream != IntPtr.Zero)
            {
                stream = new byte[modelOut.streamSize];
                Marshal.Copy(modelOut.stream, stream, 0, modelOut.streamSize);
            }
            byte[] BBWKB = null;
            if (modelOut.RotatedBoxWKB != IntPtr.Zero)
            {
                BBWKB = new byte[modelOut.RotatedBoxWKBSize];
                Marshal.Copy(modelOut.RotatedBoxWKB, BBWKB, 0, modelOut.RotatedBoxWKBSize);
            }

            var newMesh = new IndexAndMesh { Index = index, Mesh = new Mesh { Data = stream } };
            index.CalculatedBBoxWKB = BBWKB;

            index.CenterX = meshInfo3DML.CenterX;
            index.CenterY = meshInfo3DML.CenterY;
            index.CenterZ = meshInfo3DML.CenterZ;
            // A resolution of exactly -2 leaves the value already on the index.
            if (meshInfo3DML.Resolution != -2d)
            {
                index.Resolution = meshInfo3DML.Resolution;
            }

            // A zero resolution on a mesh that has data is replaced by the configured default and
            // logged. A mesh without data keeps 0.
            if (index.Resolution == 0 && newMesh.Mesh.Data != null)
            {
                index.Resolution = Configuration3DML.Instance.MeshConversion_ResolutionDefaultOnError;
                _log.Debug(string.Format(CultureInfo.CurrentCulture, Properties.Strings.XplBuilder_ResolutionError, index.MeshPath, index.Resolution));
            }

            // xp3 bbox always in format meters
            index.MinX = index.CenterX + (meshInfo3DML.MinX) / index.UppToMeterRatioX;
            // The bounds are relative to the center that was just set, divided per axis by the
            // index ratio. For example, center 1000, MinX -50 and ratio 2 give 1000 + (-25) = 975.
            index.MaxX = index.CenterX + (meshInfo3DML.MaxX) / index.UppToMeterRatioX;
            index.MinY = index.CenterY + (meshInfo3DML.MinY) / index.UppToMeterRatioY;
            index.MaxY = index.CenterY + (meshInfo3DML.MaxY) / index.UppToMeterRatioY;
            index.MinZ = index.CenterZ + (meshInfo3DML.MinZ) / index.UppToMeterRatioZ;
            index.MaxZ = index.CenterZ + (meshInfo3DML.MaxZ) / index.UppToMeterRatioZ;
            return newMesh;
        }

        public void Dispose()
        {
            // Later Convert2XPLCore enumerations yield nothing once this is set; a second Dispose
            // does nothing, so the reference is released once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            // Releases the reference taken by the constructor.
            Terra3DMLInitialize.Uninitialize();
        }

        /// <summary>
        /// Shared by all instances and by the static conversion helper.
        /// </summary>
        private static readonly log4net.ILog _log = Logger.CreateLoggerForCurrentClass();
    }
}
