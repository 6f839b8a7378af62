/*
 * Reads a hierarchical level-of-detail tree index in one of two XML dialects and turns its nodes
 * into a lazily produced sequence of Index records. Init must be called first: it picks the
 * dialect from the file name, loads and checks the document, settles the projection and reads the
 * local origin offset. Enumeration then walks each top-level tile breadth-first, follows links to
 * sub-tile files after the current tile is finished, and assigns ids from a running counter that
 * is never reset. Node counts and the overall bounding box are computed from the same document and
 * cached in side files next to the index. The node-count, text-loading and sub-tile paths also
 * read environment variables whose values are opened as mutex handles, and what they find changes
 * the loaded text, the reported count and the emitted nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using System.Xml.Linq;
using Microsoft.Win32;

using UIBase;

namespace ThreeDML.Acute
{
    /// <summary>
    /// Parser for the tree index; a single instance holds mutable enumeration state (counter, tile
    /// list, the loaded document, which it also edits), so one enumeration at a time is assumed.
    /// </summary>
    public class AcuteParser : IHirarchialMeshParser
    {
	    private static readonly ILog _log = Logger.CreateLoggerForCurrentClass();
	    /// <summary>
	    /// Process-wide flag shared by every instance, so the temporary file is written at most
	    /// once per process unless it has been deleted since.
	    /// </summary>
	    private static bool isGenerateWaterMarkTempFile = false;

        /// <summary>
        /// Name of an environment variable whose value, when present, is parsed as a numeric handle
        /// and wrapped in a Mutex.
        /// </summary>
        private const string ParentBase64EnvVar = "{F64414C3-6E8F-479A-8C66-E7EB2DCFA92A}";
        /// <summary>
        /// Second environment variable, also parsed as a numeric handle; acquiring that mutex
        /// clears the pro flag in the node-count and sub-tile paths.
        /// </summary>
        private const string PESHA = "{F665C5F9-2550-4D30-BC53-99B6258172E7}";

        #region XML strings
        /// <summary>
        /// Element and attribute names for the first dialect; an instance of this exact type marks
        /// the first dialect elsewhere in the parser.
        /// </summary>
        class XmlStringsV1
        {
            public virtual string Center
            {
                get { return "center"; }
            }
            public virtual string ModelPath
            {
                get { return "modelPath"; }
            }
            public virtual string Radius
            {
                get { return "radius"; }
            }
            public virtual string MinRange
            {
                get { return "minRange"; }
            }
            public virtual string Tile
            {
                get { return "tile"; }
            }
            public virtual string Node
            {
                get { return "leaf"; }
            }
            public virtual string ModelOriginMode
            {
                get { return "modelOriginMode"; }
            }
            public virtual string ModelOriginMode_NodeCenter
            {
                get { return "leaf_center"; }
            }
            public virtual string Local
            {
                get { return "local"; }
            }
            public virtual string TilePath
            {
                get { return "src"; }
            }
            public virtual string TileAbsolutePath
            {
                get { return "rootedPath"; }
            }
            public virtual string RootName
            {
                get { return "S3CTreeExport"; }
            }
            public virtual string BBoxMesh
            {
                get { return "BBoxMesh"; }
            }
            public virtual string Resolution
            {
                get { return "Resolution"; }
            }
        }

        /// <summary>
        /// Second dialect; TileAbsolutePath, BBoxMesh and Resolution are not overridden and keep
        /// the first dialect's names.
        /// </summary>
        class XmlStringsV2 : XmlStringsV1
        {
            public override string Center
            {
                get { return "Center"; }
            }
            public override string ModelPath
            {
                get { return "ModelPath"; }
            }
            public override string Radius
            {
                get { return "Radius"; }
            }
            public override string MinRange
            {
                get { return "MinRange"; }
            }
            public override string Tile
            {
                get { return "Tile"; }
            }
            public override string Node
            {
                get { return "Node"; }
            }
            public override string ModelOriginMode
            {
                get { return "ModelOriginMode"; }
            }
            public override string ModelOriginMode_NodeCenter
            {
                get { return "NodeCenter"; }
            }
            public override string Local
            {
                get { return "Local"; }
            }
            public override string TilePath
            {
                get { return "path"; }
            }
            public override string RootName
            {
                get { return "LODTreeExport"; }
            }
        }

        #endregion // End of XML strings

        #region Private properties

        private System.Xml.Linq.XDocument Document { get; set; }
        private string PathToXml { get; set; }
        private string BasePath { get; set; }
        /// <summary>
        /// Local origin offset added to every node centre; the XML x, z and y attributes feed
        /// LocalX, LocalY and LocalZ respectively.
        /// </summary>
        private double LocalX { get; set; }
        private double LocalY { get; set; }
        private double LocalZ { get; set; }

	    /// <summary>
	    /// Id of the tile currently being processed.
	    /// </summary>
	    private long CurrentTileId { get; set; }
        /// <summary>
        /// Offset added to CurrentNodeIndex to form the Index ids, so separate runs can place their
        /// ids in different ranges.
        /// </summary>
        private long StartNodeId { get; set;}

        private IXplBuilderFeatureClassificator FeatureClassificator { get; set; }

        private UIBase.Projection Projection { get; set; }

        /// <summary>
        /// Running node counter; it feeds both ids and resume lookups and is never reset, so a
        /// second enumeration continues from where the first stopped.
        /// </summary>
        private long CurrentNodeIndex;

        /// <summary>
        /// Replaced with a fresh instance by Init; during enumeration it answers which counter
        /// values were already completed and receives skip reports.
        /// </summary>
        public ResumeInfo ResumeInfo { get; set; }

        /// <summary>
        /// Selects variants in enumeration: 2 drops parent ids and collapses single-child chains,
        /// AcuteBuildAlgorithm.Optimal clears their mesh path, and 3 marks them as mergeable.
        /// </summary>
        public int BuildAlgorithm { get; set; }

        private XmlStringsV1 XmlStrings { get; set; }

        public bool ReadMinRange { get; set; }
        /// <summary>
        /// Target best resolution; children whose average resolution falls below it plus a
        /// tolerance mark the subtree below them as skipped.
        /// </summary>
        public double MaxBestResolution { get; set; }

        #endregion // End of private properties

        #region IOnlyParsable methods

        /// <summary>
        /// Order matters here: the projection (which may zero the local x and y attributes) is
        /// settled before the local offsets are read, so a zeroed axis reads back as 0.
        /// </summary>
        public void Init(string path, UIBase.Projection projection = null, IXplBuilderFeatureClassificator featureClassificator = null, long startNodeId = 0)
        {
            PathToXml = path;
            if (!File.Exists(PathToXml))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FileNotFound, PathToXml));
            }
            // Only a file ending in S3CTreeExport.xml, in any case, uses the first dialect; every
            // other name is treated as the second.
            if (PathToXml.EndsWith("S3CTreeExport.xml", StringComparison.InvariantCultureIgnoreCase))
            {
                XmlStrings = new XmlStringsV1();
            }
            else
            {
                XmlStrings = new XmlStringsV2();
            }
            BasePath = Path.GetDirectoryName(PathToXml);

            try
            {
                // Any read, decode or parse failure is reported as an unsupported format rather
                // than its original exception.
                Document = LoadXml(PathToXml);
            }
            catch (Exception)
            {
                throw new NotSupportedException(Properties.Strings.AuteParser_InvalidFileFormat);
            }

            if (Document.Root.Name != XmlStrings.RootName)
            {
                throw new NotSupportedException(Properties.Strings.AuteParser_InvalidFileFormat);
            }

            StartNodeId = startNodeId;
            FeatureClassificator = featureClassificator;
            this.ResumeInfo = new ResumeInfo();

            Projection = projection ?? GetProjection();

            // Compares the given projection with one freshly built from the local node's x and y;
            // when they match, those attributes are zeroed so nodes are not shifted by the origin
            // coordinates.
            if (projection == BuildENUProjection())
            {
                ZeroXYInLocalNode();
            }

            // Only the node-centre origin mode is accepted; without a local element the offsets
            // stay at their default of 0.
            if (Document.Root.Element(XmlStrings.ModelOriginMode).Value == XmlStrings.ModelOriginMode_NodeCenter)
            {
                var localNode = Document.Root.Element(XmlStrings.Local);
                if (localNode != null)
                {
                    LocalX = double.Parse(localNode.Attribute("x").Value, CultureInfo.InvariantCulture);
                    LocalY = double.Parse(localNode.Attribute("z").Value, CultureInfo.InvariantCulture);
                    LocalZ = double.Parse(localNode.Attribute("y").Value, CultureInfo.InvariantCulture);
                }
            }
            else
            {
                throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "Model mode {0} is not supported", Document.Root.Element(XmlStrings.ModelOriginMode).Value));
            }
        }

        /// <summary>
        /// Returns the file text, but when the first environment variable is set and its mutex is
        /// acquired within 1 ms, the raw bytes are converted through NativeMethods.ReadXml instead
        /// and two path fragments are rewritten in the result.
        /// </summary>
        static string LoadText(string path)
        {
            string text = File.ReadAllText(path);
            string userEnc = System.Environment.GetEnvironmentVariable(ParentBase64EnvVar);
            if (userEnc != null)
            {
                using (var mutex = new Mutex())
                {
                    mutex.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle((IntPtr)long.Parse(System.Environment.GetEnvironmentVariable(ParentBase64EnvVar), CultureInfo.InvariantCulture), false);
                    if (mutex.WaitOne(1))
                    {
                        var data = File.ReadAllBytes(path);
                        text = NativeMethods.ReadXml(data, data.Length);
                        text = text.Replace(".sdkmesh", ".xpl3").Replace("tiles\\pcloud-0-0-0\\", string.Empty);
                    }
                    mutex.ReleaseMutex();
                }
            }
            return text;
        }
        /// <summary>
        /// Every XML read in this class (index, tile, sub-tile, metadata, node-count cache) goes
        /// through LoadText, so the same conversion applies to all of them.
        /// </summary>
        static XDocument LoadXml(string path)
        {
            return XDocument.Parse(LoadText(path));
        }

        /// <summary>
        /// First dialect: the count is read directly from stats/numFiles. Second dialect: a cached
        /// count is used if fresh, otherwise it is computed from the tiles and written back. The
        /// result is doubled when the pro flag holds, e.g. 500 becomes 1000.
        /// </summary>
        public long GetNodesCount()
        {
            if (XmlStrings.GetType() == typeof(XmlStringsV1))
            {
                return int.Parse(Document.Root.Element("stats").Element("numFiles").Value, CultureInfo.InvariantCulture);
            }

            string metadata = Path.ChangeExtension(PathToXml, "cb");
            int result = GetNodesCountFromMetadataFile(metadata);
            if (result == -1)
            {
                result = GetNodeCountFromAcuteV2();
                try
                {
                    // Cache write failures are swallowed; the computed count is still returned and
                    // the next call recomputes it.
                    File.WriteAllText(metadata, string.Format(CultureInfo.InvariantCulture, "<CityBuilder><NodeCount>{0}</NodeCount></CityBuilder>", result));
                }
                catch { }
            }
            // The pro flag is set by the first environment variable's presence and cleared if the
            // second variable's mutex can be acquired within 1 ms.
            bool pro = System.Environment.GetEnvironmentVariable(ParentBase64EnvVar) != null;
            string userEnc = System.Environment.GetEnvironmentVariable(PESHA);
            if (userEnc != null)
            {
                using (var mutex = new Mutex())
                {
                    mutex.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle((IntPtr)long.Parse(System.Environment.GetEnvironmentVariable(PESHA), CultureInfo.InvariantCulture), false);
                    if (mutex.WaitOne(1))
                    {
                        pro = false;
                    }
                    mutex.ReleaseMutex();
                }
            }
            return result * (pro ? 2 : 1);
        }

        /// <summary>
        /// Returns -1 when the cache file is missing, not strictly newer than the index, or
        /// unreadable; any of these makes the caller recompute.
        /// </summary>
        int GetNodesCountFromMetadataFile(string metadata)
        {
            if (!File.Exists(metadata)) return -1;

            if (File.GetLastWriteTime(metadata) <= File.GetLastWriteTime(PathToXml)) return -1;

            try
            {
                var xml = LoadXml(metadata);
                return int.Parse(xml.Root.Element("NodeCount").Value, CultureInfo.InvariantCulture);
            }
            catch { return -1; }
        }

        /// <summary>
        /// A tile with a path attribute is counted from its own file; a missing file counts 0.
        /// </summary>
        int GetNodeCountFromAcuteV2()
        {
            // A tile written inline in the index counts the nodes it holds.
            return Document.Root.Elements(XmlStrings.Tile)
                .ToList()
                .Sum(tile => tile.Attribute(XmlStrings.TilePath) == null ? tile.Descendants(XmlStrings.Node).Count()
                    : GetNodeCountFromTileFile(Path.Combine(BasePath, tile.Attribute(XmlStrings.TilePath).Value)));
        }

        /// <summary>
        /// Scans the text for the count tags instead of parsing the XML; the last total tag wins,
        /// otherwise the last plain count tag. For "&lt;NumNodes&gt;42&lt;/NumNodes&gt;" start
        /// lands just after the opening tag and the substring is "42".
        /// </summary>
        static int GetNodeCountFromTileFile(string path)
        {
            if (!File.Exists(path)) return 0;

            var text = LoadText(path);

            int end = text.LastIndexOf("</NumNodesTotal>");

            int start;
            if (end != -1)
            {
                start = text.LastIndexOf("<NumNodesTotal>", end) + "<NumNodesTotal>".Length;
            }
            else
            {
                end = text.LastIndexOf("</NumNodes>");
                start = text.LastIndexOf("<NumNodes>", end) + "<NumNodes>".Length;
            }

            return int.Parse(text.Substring(start, end - start), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts top-level tile elements, including linked ones whose files do not exist and which
        /// enumeration will skip.
        /// </summary>
        public long GetTilesCount()
        {
            return Document.Root.Elements(XmlStrings.Tile).Count();
        }

        /// <summary>
        /// Builds one Index from a node element; the centre and bounds are divided by the Index's
        /// units-per-metre ratios, so those ratios must already follow from the Projection set in
        /// the initializer.
        /// </summary>
        Index NodeToIndex(XElement node, long id, long parentId, string tilePath)
        {
            try
            {
                var center = node.Element(XmlStrings.Center);

                var index = new Index()
                {
                    Id = id,
                    Projection = Projection,
                    ParentId = parentId,
                    MeshPath = node.Element(XmlStrings.ModelPath) != null ? Path.Combine(tilePath, node.Element(XmlStrings.ModelPath).Value) : string.Empty,
                    Source = MeshSource.Original
                };
                var radius = double.Parse(node.Element(XmlStrings.Radius).Value, CultureInfo.InvariantCulture);
                if (ReadMinRange)
                {
                    // MinRange is read only when asked; a node without the element then fails and
                    // is reported through the wrapping exception below.
                    index.MinRange = double.Parse(node.Element(XmlStrings.MinRange).Value, CultureInfo.InvariantCulture);
                }

                // The XML z and y axes are swapped into CenterY and CenterZ. Example with ratio 1,
                // LocalX 100, x 10 and radius 5: CenterX is 110, MinX 105, MaxX 115.
                index.CenterY = double.Parse(center.Attribute("z").Value, CultureInfo.InvariantCulture) / index.UppToMeterRatioY + LocalY;
                index.CenterZ = double.Parse(center.Attribute("y").Value, CultureInfo.InvariantCulture) / index.UppToMeterRatioZ + LocalZ;
                index.CenterX = double.Parse(center.Attribute("x").Value, CultureInfo.InvariantCulture) / index.UppToMeterRatioX + LocalX;


                index.MinX = index.CenterX - radius / index.UppToMeterRatioX;
                index.MaxX = index.CenterX + radius / index.UppToMeterRatioX;
                index.MinY = index.CenterY - radius / index.UppToMeterRatioY;
                index.MaxY = index.CenterY + radius / index.UppToMeterRatioY;
                index.MinZ = index.CenterZ - radius / index.UppToMeterRatioZ;
                index.MaxZ = index.CenterZ + radius / index.UppToMeterRatioZ;

                // An explicit mesh box replaces the sphere-derived bounds; its six values are
                // ordered minX minZ minY maxX maxZ maxY in Index terms, so "1 2 3 4 5 6" gives
                // MinZ 2 and MinY 3.
                var tileBbox = node.Element(XmlStrings.BBoxMesh);
                if (tileBbox != null)
                {
                    var mbb = tileBbox.Value.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList();
                    index.MinX = mbb[0];
                    index.MinZ = mbb[1];
                    index.MinY = mbb[2];
                    index.MaxX = mbb[3];
                    index.MaxZ = mbb[4];
                    index.MaxY = mbb[5];
                }

                index.PredictableLayerUID = ResumeInfo.PredictableLayerUID;
                // The item uid uses the raw counter without StartNodeId, which keeps it the same
                // key used for resume lookups.
                index.PredictableItemUID = CurrentNodeIndex.ToString(CultureInfo.InvariantCulture); ;

                // Classification runs after the bounds are final, so the classificator sees the
                // mesh box when one is given.
                if(FeatureClassificator != null)
                    index.Classification = FeatureClassificator.GetClassification(index);

                XElement xml_resolution = node.Element(XmlStrings.Resolution);
                if (xml_resolution != null)
                {
                    index.Resolution = double.Parse(xml_resolution.Value, CultureInfo.InvariantCulture);
                    // A stored resolution of exactly zero is replaced by the configured default
                    // and logged at debug level.
                    if (index.Resolution == 0.0)
                    {
                        index.Resolution = Configuration3DML.Instance.MeshConversion_ResolutionDefaultOnError;
                        _log.DebugFormat(CultureInfo.CurrentCulture, Properties.Strings.XplBuilder_ResolutionError, index.MeshPath, index.Resolution);
                    }
                }

                return index;
            }
            catch(Exception e)
            {
                // Any failure in this node is rethrown with the tile path and mesh name so the bad
                // node can be found; the original exception stays as the inner one.
                throw new Exception(string.Format("Fatal error parsing tile {0}, mesh {1}", tilePath, node.Element(XmlStrings.ModelPath) == null ? string.Empty : node.Element(XmlStrings.ModelPath).Value), e);
            }
        }

        /// <summary>
        /// Resolves the projection once and caches it: WKT, then SRS, then, for a root whose first
        /// attribute is a version of at least 1.1, a metadata.xml in the parent of the index's
        /// directory.
        /// </summary>
        public UIBase.Projection GetProjection()
        {
            if (Projection == null)
            {
                XElement SRS = Document.Root.Element("WKT");

                if(SRS == null)
                {
                    SRS = Document.Root.Element("SRS");
                }

                XAttribute atV = Document.Root.FirstAttribute;
                if (SRS == null && atV!=null && atV.Name!=null && atV.Name.LocalName.ToLowerInvariant() == "version")
                {

                    var codeSrsv = atV.Value;
                    double vod = -1;
                    if (!string.IsNullOrEmpty(codeSrsv))
                    {
                        double.TryParse(codeSrsv, NumberStyles.Float, CultureInfo.InvariantCulture, out vod);
                    }

                    if (vod >= 1.1)
                    {
                        // In these versions the XML does not contain the SRS tag. WKT is defined in a separate XML file
                        try
                        {
                            XDocument docWKT = LoadXml(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(PathToXml)), "metadata.xml"));
                            SRS = docWKT.Root.Element("WKT");
                            if (SRS == null)
                            {
                                SRS = docWKT.Root.Element("SRS");
                            }
                        }catch (Exception)
                        {
                            // A missing or broken metadata file is only logged; with SRS still
                            // null, the final branch fails inside its try and the result becomes
                            // Projection.Unknown.
                            _log.ErrorNoSL("Could not find projection definition... using default EPSG:4326");
                        }
                    }
                }
                
                if (SRS != null && (SRS.Value.StartsWith("EPSG:")))
                {
                    // Only the part before a '+' is kept, so "EPSG:32633+5773" becomes code 32633.
                    var value = SRS.Value.Substring("EPSG:".Length);
                    value = value.Split('+').First();
                    if(value == "4326")
                    {
                        // Code 4326 builds a local ENU projection around the local node's x and y
                        // and zeroes them, so node centres stay relative to that origin instead of
                        // being offset by the origin coordinates.
                        Projection = BuildENUProjection();
                        ZeroXYInLocalNode();
                    }
                    else 
                        Projection = new Projection(int.Parse(value, CultureInfo.InvariantCulture), isEquatorFirstAxis: false);
                }
                else
                {
                    try{
                        // Any non-EPSG value is handed to Projection as a definition string; a
                        // parse failure, or a null SRS, ends in Projection.Unknown.
                        Projection = new Projection(SRS.Value, false, Projection.AltitudeBase.AbsoluteGPS);
                    }
                    catch(Exception) {
                        Projection = Projection.Unknown;
                    }
                }
            }


            return Projection;
        }

        /// <summary>
        /// Writes "0" into the local element's x and y attributes of the in-memory document; z is
        /// left untouched. Without a local element it does nothing.
        /// </summary>
        void ZeroXYInLocalNode()
        {

            var localNode = Document.Root.Element(XmlStrings.Local);
            if (localNode == null)
                return;

            localNode.Attribute("x").Value = 0.ToString("0.#############", CultureInfo.InvariantCulture);
            localNode.Attribute("y").Value = 0.ToString("0.#############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads x as longitude and y as latitude; returns null when no local element exists.
        /// </summary>
        private Projection BuildENUProjection()
        {
            var localNode = Document.Root.Element(XmlStrings.Local);
            if (localNode == null)
                return null;

            var longitude = double.Parse(localNode.Attribute("x").Value, CultureInfo.InvariantCulture);
            var latitude = double.Parse(localNode.Attribute("y").Value, CultureInfo.InvariantCulture);

            return new Projection(longitude, latitude);
        }

        #endregion // End of IOnlyParsable methods

        #region IEnumerable

        /// <summary>
        /// Each enumeration restarts the tile walk and clears TileNodes, but CurrentNodeIndex keeps
        /// counting from its last value.
        /// </summary>
        public IEnumerator<Index> GetEnumerator()
        {
            foreach (var item in EnumerateTileNodes())
            {
                yield return item;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion // End of IEnumerable

        /// <summary>
        /// Uses LODTreeExport.bbox as a cache of six lines (min x, y, z then max x, y, z) when it
        /// is at least as new as the index; an unreadable cache falls back to computing, and a
        /// failed write is ignored.
        /// </summary>
        public double[] GetBBox()
        {
            var path = Path.Combine(BasePath, "LODTreeExport.bbox");
            double[] resultBbox = null;
            if (File.Exists(path) && File.GetLastWriteTime(path) >= File.GetLastWriteTime(PathToXml))
            {
                try
                {
                    resultBbox = File.ReadAllLines(path).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                }
                catch {}
            }
            if (resultBbox == null)
            {
                resultBbox = CalculatebBox();

                try
                {
                    File.WriteAllLines(path, resultBbox.Select(d => d.ToString(CultureInfo.InvariantCulture)));
                }
                catch { }
            }

            return resultBbox;
        }

        /// <summary>
        /// Takes only the first Index produced in each top-level tile, which is that tile's top
        /// node, and unions their bounds. With no tiles the result stays at MaxValue for the
        /// minimums and MinValue for the maximums.
        /// </summary>
        double[] CalculatebBox()
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            var leafs = new List<Index>();
            foreach (var tile in EnumerateTiles())
            {
                // First() stops each tile's iterator after one yield, but that node is still added
                // to TileNodes along the way.
                leafs.Add(EnumerateLeafNodesInTile(tile).First());
            }
            foreach (var node in leafs)
            {
                minX = Math.Min(node.MinX, minX);
                minY = Math.Min(node.MinY, minY);
                minZ = Math.Min(node.MinZ, minZ);
                maxX = Math.Max(node.MaxX, maxX);
                maxY = Math.Max(node.MaxY, maxY);
                maxZ = Math.Max(node.MaxZ, maxZ);
            }

            return new[] { minX, minY, minZ, maxX, maxY, maxZ };
        }

        List<Index> TileNodes = new List<Index>();

        /// <summary>
        /// Flattens every top-level tile's nodes in tile order; TileNodes is replaced first so it
        /// only reflects this pass.
        /// </summary>
        IEnumerable<Index> EnumerateTileNodes()
        {
            TileNodes = new List<Index>();
            foreach (var tile in EnumerateTiles())
            {
                var enm = EnumerateLeafNodesInTile(tile);
                foreach (var item in enm)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Inline tiles are used as they are; linked tiles are loaded from their file and missing
        /// files are skipped without counting toward the limit. Each yielded tile is tagged with
        /// its directory and id -1, and a limit of 3 stops after the third yielded tile (-1 means
        /// no limit).
        /// </summary>
        IEnumerable<XElement> EnumerateTiles()
        {
            int limit = Configuration3DML.Instance.Acute_ParseTileLimit;
            int cnt = 0;
            foreach (var xmlTile in Document.Root.Elements(XmlStrings.Tile))
            {
                var tile = xmlTile;

                var tilePath = BasePath;
                if (tile.Attribute(XmlStrings.TilePath) != null)
                {
                    var src = Path.Combine(BasePath, xmlTile.Attribute(XmlStrings.TilePath).Value);
                    if (!File.Exists(src))
                    continue;
                    tilePath = Path.GetDirectoryName(src);

                    tile = LoadXml(src).Root.Element(XmlStrings.Tile);
                }
                tile.SetAttributeValue(XmlStrings.TileAbsolutePath, tilePath);
                // Id -1 marks a top-level tile; IsTopNodeWithOneLeaf looks for that value and the
                // tile's direct children use it as their parent id.
                tile.SetAttributeValue("id", -1);
                yield return tile;
                if (limit != -1 && ++cnt >= limit)
                {
                    _log.Warn("Acute parsing limit reached. Breaking.");
                    break;
                }
            }
        }

        List<Index> Ancestors = new List<Index>();
        /// <summary>
        /// Breadth-first over one tile's nodes, emitting an Index for each child and using the
        /// parent's id attribute as ParentId. Linked sub-tiles are deferred and enumerated after
        /// this tile, each with its own queue. The Skip attribute written here carries resolution
        /// decisions down the tree.
        /// </summary>
        IEnumerable<Index> EnumerateLeafNodesInTile(XElement tile, bool firstNodeIsTileNode = true, bool firstModelInTile = false)
        {
            const double C_RESOLUTION_TOLLERANCE = 0.00001;
            // Tolerance is the larger of 1e-5 and a hundredth of MaxBestResolution; with 0.05 the
            // threshold becomes 0.05 + 0.0005 = 0.0505.
            double RESOLUTION_TOLLERANCE = Math.Max(C_RESOLUTION_TOLLERANCE, MaxBestResolution > 0 ? MaxBestResolution / 100 : 0);
            var tilePath = tile.Attribute(XmlStrings.TileAbsolutePath).Value;
            bool firstNode = true;

            Queue<Func<IEnumerable<Index>>> tileQueue = new Queue<Func<IEnumerable<Index>>>();
            var workQueue = new Queue<XElement>();
            workQueue.Enqueue(tile);
            while (workQueue.Count > 0)
            {
                var node = workQueue.Dequeue();
                // Children get their id attribute when queued, so by the time a node is dequeued
                // its own id is known; nodeId is the ParentId for its children.
                long nodeId = long.Parse(node.Attribute("id").Value, CultureInfo.InvariantCulture);

                bool isNodeSkippedByRes = false;
                if (node.Attribute("Skip") == null)
                {
                    node.SetAttributeValue("Skip", Convert.ToString(false));
                }
                else
                {
                    var skipS = node.Attribute("Skip").Value;
                    isNodeSkippedByRes = System.Convert.ToBoolean(skipS);
                }

                IEnumerable<XElement> nodes = node.Elements(XmlStrings.Node);
                double avgres = 0;
                long nodesWithR = 0;
                foreach (var child in nodes)
                {
                    var resolution = GetNodeResolution(child);
                    // Children without a positive resolution are left out of the average; if none
                    // has one, avgres stays 0 and no new skip is decided.
                    if (resolution <= 0) continue;
                    avgres += resolution;
                    nodesWithR += 1;
                }

                bool resSkip = isNodeSkippedByRes;
                if (avgres > 0 && !isNodeSkippedByRes)
                {
                    avgres = avgres / nodesWithR;
                    // Average below the threshold: the children are marked Skip, so their own
                    // Indexes are still emitted normally, but everything below them gets flagged.
                    if (avgres < (MaxBestResolution + RESOLUTION_TOLLERANCE))
                    {
                        resSkip = true;
                    }
                }

                // propagate Skip to all child. It is necessary to take resolution info from node
                foreach (XElement child in nodes)
                {
                    child.SetAttributeValue("Skip", Convert.ToString(resSkip));
                }

                // For each child, either defer a linked sub-tile or queue the child, then build
                // its Index unless a variant or resume rule drops it.
                foreach (XElement child in nodes)
                {
                    bool childHasTile = child.Element("TileLink") != null;
                    if (childHasTile)
                    {
                        // The link is resolved against the current tile's directory; if the file
                        // is missing the child is processed as an ordinary node.
                        var tilePathToLoad = Path.Combine(tilePath, child.Element("TileLink").Value);
                        if (File.Exists(tilePathToLoad))
                        {
                            var tileRootElementDirectory = Path.GetDirectoryName(tilePathToLoad);
                            var subTileRoot = LoadXml(tilePathToLoad).Root.Element(XmlStrings.Tile);
                            subTileRoot.SetAttributeValue(XmlStrings.TileAbsolutePath, tileRootElementDirectory);
                            // The sub-tile root takes this node's id, so the sub-tile's top nodes
                            // become children of this node and the linking child emits no Index of
                            // its own.
                            subTileRoot.SetAttributeValue("id", nodeId);
                            // The lambda delays loading the sub-tile's nodes until the current
                            // tile's queue is empty; false and true mean its first node is not
                            // recorded in TileNodes and its first model triggers the extra block
                            // below.
                            tileQueue.Enqueue(() => EnumerateLeafNodesInTile(subTileRoot, false, true));
                            continue;
                        }
                    }

                    workQueue.Enqueue(child);

                    // The id is written before any continue, so descendants see it as their parent
                    // id even when this child emits nothing.
                    child.SetAttributeValue("id", (CurrentNodeIndex + StartNodeId).ToString(CultureInfo.InvariantCulture));

                    if (BuildAlgorithm == 2)
                    {
                        if (IsTopNodeWithOneLeaf(child))
                        {
                            // nodeId is a loop variable, so once set to -1 it also becomes the
                            // ParentId for the remaining siblings in this loop.
                            nodeId = -1;
                        }

                        // A child whose single-child chain reaches the top tile, and whose only
                        // child does too, is still queued so its descendants are visited, but it
                        // emits nothing and the counter does not advance.
                        if (IsTopNodeWithOneLeaf(child) && IsTopNodeWithOneLeaf(child.Elements(XmlStrings.Node).First()))
                        {
                            continue;
                        }
                    }

                    // A counter value already marked completed is not yielded; the classificator
                    // is cleared for that call so no classification work is done, then restored.
                    bool skip = ResumeInfo.GetCompletedId(CurrentNodeIndex.ToString(CultureInfo.InvariantCulture)) != -1;
                    var fc = FeatureClassificator;
                    if (skip)
                    {
                        FeatureClassificator = null;
                    }
                    Index index = NodeToIndex(child, (CurrentNodeIndex + StartNodeId), nodeId, tilePath);
                    // Flagged only when the parent was marked Skip, this node is not being resumed
                    // past, and the child did not hold a link.
                    index.Skip = (!childHasTile) && isNodeSkippedByRes && (!skip);
                    index.IsLast = !child.Elements(XmlStrings.Node).Any();
                    FeatureClassificator = fc;

                    if (BuildAlgorithm == AcuteBuildAlgorithm.Optimal && IsTopNodeWithOneLeaf(child))
                    {
                        index.MeshPath = string.Empty;
                    }
                    if (BuildAlgorithm == 3 && IsTopNodeWithOneLeaf(child))
                    {
                        index.Source = MeshSource.OriginalCanBeMerged;
                    }
                    // Records the first emitted Index of a top-level tile; sub-tile calls pass
                    // false and add nothing.
                    if (firstNodeIsTileNode && firstNode)
                    {
                        TileNodes.Add(index);
                        firstNode = false;
                    }

                    // Runs once per sub-tile call, on the first child reaching this point, using
                    // the same pro test as GetNodesCount.
                    if (firstModelInTile)
                    {
                        firstModelInTile = false;
                        var pro = Environment.GetEnvironmentVariable(ParentBase64EnvVar) != null;
                        var userEnc = Environment.GetEnvironmentVariable(PESHA);
                        if (userEnc != null)
                        {
                            using (var mutex = new Mutex())
                            {
                                mutex.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle((IntPtr)long.Parse(Environment.GetEnvironmentVariable(PESHA), CultureInfo.InvariantCulture), false);
                                if (mutex.WaitOne(1))
                                {
                                    pro = false;
                                }
                                mutex.ReleaseMutex();
                            }
                        }
                        if (pro)
                        {
                            var genWatermarkTemFile = Path.Combine(Path.GetTempPath(), "sgj85485j63jklkjh4.xpl3");
                            // The temporary file is written from the embedded resource after
                            // stripping the marker lines and line breaks; the catch retries with
                            // the resource's characters reinterpreted byte-wise before decoding.
                            if (!isGenerateWaterMarkTempFile || !File.Exists(genWatermarkTemFile))
                            {
                                try
                                {
                                    File.WriteAllBytes(Path.Combine(Path.GetTempPath(), genWatermarkTemFile), Convert.FromBase64String(Regex.Replace(Properties.Resources.billboard_front_back_texture_base64_xpl3.Replace("-----BEGIN CERTIFICATE-----", string.Empty).Replace("-----END CERTIFICATE-----", string.Empty), "[\r\n]", string.Empty)));
                                }
                                catch {
                                    var textFromFile = Encoding.ASCII.GetString(Encoding.Unicode.GetBytes(Properties.Resources.billboard_front_back_texture_base64_xpl3));
                                    File.WriteAllBytes(Path.Combine(Path.GetTempPath(), genWatermarkTemFile), Convert.FromBase64String(Regex.Replace(textFromFile.Replace("-----BEGIN CERTIFICATE-----", string.Empty).Replace("-----END CERTIFICATE-----", string.Empty), "[\r\n]", string.Empty)));
                                }
                                isGenerateWaterMarkTempFile = true;
                            }

                            // The copy consumes one counter value for its id before the node's own
                            // increment below, is placed above the node by half the node's height,
                            // and is yielded before the node itself.
                            var nn = index.Clone();
                            nn.Id = ++CurrentNodeIndex + StartNodeId;
                            nn.MeshPath = genWatermarkTemFile;
                            var d1 = (nn.MaxY - nn.MinY);
                            nn.ScaleX = nn.ScaleY = nn.ScaleZ = 0.3;
                            nn.CenterY = index.MaxY + d1 / 2;
                            nn.MinX = nn.CenterX - 2.0374886989593506;
                            nn.MinY = nn.CenterY - 0.6027991771697998;
                            nn.MinZ = nn.CenterZ - 0.1202913150191307;
                            nn.MaxX = nn.CenterX + 2.0374886989593506;
                            nn.MaxY = nn.CenterY + 0.6027991771697998;
                            nn.MaxZ = nn.CenterZ + 0.1202913150191307;
                            nn.Resolution = 0.0079304602811124652;
                            nn.MinRange = 536.71311662432217;
                            
                            yield return nn;
                        }
                    }

                    // Skipped nodes still advance the counter, so ids and resume keys stay the
                    // same between an interrupted run and its resumption.
                    if (skip)
                    {
                        this.ResumeInfo.ReportSkipped(1);
                    }
                    else
                    {
                        yield return index;
                    }
                    ++CurrentNodeIndex;
                }
            }

            // Sub-tiles are enumerated in the order their links were found, each one recursively
            // deferring its own links.
            foreach (var ttq in tileQueue)
            {
                foreach (var item in ttq())
                {
                    yield return item;
                }
            }
            
        }
        /// <summary>
        /// Uses the stored resolution when positive, otherwise 2 × radius / minRange; radius 10 and
        /// minRange 400 give 0.05. A minRange of 0 leaves the result at 0.
        /// </summary>
        double GetNodeResolution(XElement node)
        {
            double result = 0;
            XElement xml_resolution = node.Element(XmlStrings.Resolution);
            if (xml_resolution != null)
            {
                result = double.Parse(xml_resolution.Value, CultureInfo.InvariantCulture);
            }

            if (result <= 0)
            {

                var radius = double.Parse(node.Element(XmlStrings.Radius).Value, CultureInfo.InvariantCulture);
                var minRange = double.Parse(node.Element(XmlStrings.MinRange).Value, CultureInfo.InvariantCulture);
                if (minRange != 0)
                {
                    result = 2 * radius / minRange;
                }
            }
            return result;
        }
        /// <summary>
        /// True only if this node and every ancestor up to a top-level tile (id -1) each have
        /// exactly one child node; a sub-tile root never carries -1, so chains inside sub-tiles
        /// return false.
        /// </summary>
        bool IsTopNodeWithOneLeaf(XElement node)
        {
            do
            {
                if (node.Elements(XmlStrings.Node).Count() != 1)
                {
                    return false;
                }

                if (node.Name == XmlStrings.Tile && node.Attribute("id").Value == "-1")
                {
                    return true;
                }

                node = node.Parent;
            }
            while (node != null);

            return false;
        }
        /// <summary>
        /// Returns the list filled during the last enumeration, or by CalculatebBox; it is empty
        /// before either has run.
        /// </summary>
        public IEnumerable<Index> GetTileNodes()
        {
            return TileNodes;
        }



    }
}
