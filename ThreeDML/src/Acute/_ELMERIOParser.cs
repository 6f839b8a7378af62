/*
 * Reads a mesh project from an SQLite database, turns its stored index blobs into XML through a
 * native export call, and walks that XML tree breadth-first to yield one Index per node that
 * references mesh data. Init must run first: it opens the database, loads the single project and
 * caches its projection, and the enumeration, count and bounding-box methods all read that
 * project. While walking, the enumerator writes ParentId and Skip attributes onto each queued
 * child, so every node carries the id of its nearest ancestor with data and a skip flag derived
 * from its parent's children's average resolution. Mini-tree nodes pull in another blob whose XML
 * is queued in their place. Indexes with no parent are collected for GetTileNodes, and
 * GetTilesCount runs its own traversal once and caches the result.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using log4net;
using ThreeDML.Db;
using UIBase;

namespace ThreeDML.Acute;

/// <summary>
/// One instance serves one database: the connection, project and counters below are instance fields
/// shared by Init, the enumerator and the count methods.
/// </summary>
public class _ELMERIOParser : IHirarchialMeshParser, IEnumerable<Index>
{
    #region Fields
    private string _PathTo3DML;
    private string _BasePath;
    /// <summary>
    /// Offset added to every id the enumerator assigns; with startNodeId 1000 the nodes with data
    /// get ids 1000, 1001, 1002 and so on.
    /// </summary>
    private long _StartNodeID = -1;
    private string _XPL3TempFolder;
    private DbDriver _dbDriver;
    private Project3DMLRepository _dbReader;
    private Project3DML _Project;
    /// <summary>
    /// Number of nodes with a Fid seen in the current enumeration; it is reset at each enumeration
    /// start and serves as the next id (plus _StartNodeID) and as the value checked against the
    /// parse limit.
    /// </summary>
    private long _NodeCount;
    private int _NodesRead;
    /// <summary>
    /// _CountOnce and _TilesCounter cache GetTilesCount; nothing resets them, so later calls return
    /// the first count.
    /// </summary>
    private bool _CountOnce;
    private long _TilesCounter;
    private XmlStringsV3 XmlStrings = new XmlStringsV3();
    /// <summary>
    /// Replaced by a fresh ResumeInfo in Init, so a value assigned through the property before Init
    /// is discarded.
    /// </summary>
    private ResumeInfo _ResumeInfo = new();

    /// <summary>
    /// Filled during enumeration with every index whose parent id is -1; it is not cleared when a
    /// new enumeration starts.
    /// </summary>
    private List<Index> _TileNodes = new List<Index>();
    #endregion


    #region Resume implementation


    /// <summary>
    /// Assign this after Init, since Init overwrites it; the enumerator reads it for completed ids
    /// and skipped counts, and NodeToIndex copies its PredictableLayerUID.
    /// </summary>
    public ResumeInfo ResumeInfo
    {
        get => _ResumeInfo;
        set => _ResumeInfo = value;
    }

    #endregion

    private double C_RESOLUTION_TOLLERANCE = 0.00001;

    /// <summary>
    /// Takes a raw index blob and its length; ConvertDbBlobToXml reads the text behind outXml as
    /// UTF-16 and then passes the returned handle to Terra3DMLXmlDelete.
    /// </summary>
    [DllImport("terra", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Terra3DMLIndexExportXml(byte[] pData, uint DataSize, out IntPtr outXml);

    [DllImport("terra")]
    public static extern void Terra3DMLXmlDelete(IntPtr xmlNode);

    /// <summary>
    /// Parsed from a node's Type element text by GetNodeType; only MiniTree changes how the
    /// traversal proceeds.
    /// </summary>
    private enum eNodeType
    {
        None = 0,
        MiniTree,
        Node,
        Other
    }

    private class MiniTreeRoot
    {
        public string TableName { get; set; }

        public int TID
        {
            get => _TID;
            set => _TID = value;
        }

        private int _TID = -1;
    }

    #region Properties
    /// <summary>
    /// Currect projection (read from root.elmerio)
    /// </summary>
    private Projection Projection { get; set; }

    /// <summary>
    /// Set by Init; the enumerator clears it around NodeToIndex for nodes already completed in a
    /// resumed run, so those indexes get no classification.
    /// </summary>
    protected IXplBuilderFeatureClassificator FeatureClassificator { get; set; }

    /// <summary>
    /// Returns 0 before Init or when the database held no project.
    /// </summary>
    public double WorstResolution
    {
        get
        {
            if (_Project == null)
                return 0;
            return _Project.WorstResolution;
        }
    }

    /// <summary>
    /// Finest resolution wanted; children of a node are flagged Skip when their average resolution
    /// falls below this value plus a tolerance (see GetEnumerator).
    /// </summary>
    public double MaxBestResolution { get; set; }

    #endregion

    #region Public members
    public void Init(string path, Projection projection = null, IXplBuilderFeatureClassificator featureClassificator=null, long startNodeId = 0)
    {
        _PathTo3DML = path;
        // The path is checked before any database work, so a missing file gives
        // FileNotFoundException rather than the format error below.
        if (!File.Exists(path))
            throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.FileNotFound, path));
        _BasePath = Path.GetDirectoryName(path);
        
        #region Open .elmerio & root.elmerio

        try
        {
            // The database is opened only on the first Init; a second Init on the same instance
            // keeps the first database and project and only updates start id, classifier, resume
            // state and projection.
            if (_dbDriver == null)
            {
                _dbDriver = DbDriver.SQLite(_PathTo3DML);
                _dbReader = new Project3DMLRepository(_dbDriver);

                #region Sqlite Repository

                // _Project is null when the database holds no project; GetProjection, GetBBox and
                // WorstResolution guard against that, while the enumeration and count methods
                // dereference it.
                _Project = Get1stProject(_dbReader);

                #endregion
            }
            
            _StartNodeID = startNodeId;
            FeatureClassificator = featureClassificator;
        }
        catch (Exception)
        {
            // Any failure while opening the database or reading projects, including the
            // more-than-one-project exception, surfaces as NotSupportedException with the
            // invalid-format message.
            throw new NotSupportedException(Properties.Strings.AuteParser_InvalidFileFormat);
        }
        #endregion

        _ResumeInfo = new ResumeInfo();
        // Cached after the project is loaded so that every Index built by NodeToIndex shares this
        // projection.
        Projection = GetProjection();
    }

    private void CreateXpl3Folder()
    {
        try
        {
            if (!Directory.Exists(_XPL3TempFolder))
                Directory.CreateDirectory(_XPL3TempFolder);
        }
        catch (Exception ex) //Old mechanism caused C: (program file) to be full and crash.
        {
            // log Warning with original exception enhanced info
            _log.Warn("Failed to create temporary xpl3 folder! Retry...(using temp folder)", ex);
            _XPL3TempFolder = Path.Combine(Path.GetTempPath(), "XPL3Temp");
            try
            {
                if (!Directory.Exists(_XPL3TempFolder))
                    Directory.CreateDirectory(_XPL3TempFolder);
            }
            catch (Exception ex1)//failed both option
            {
                throw new Exception("Failed to create temporary xpl3 folder!",ex1);
            }
        }
    }

    /// <summary>
    /// Returns the only project; with the flag left true, more than one project throws, and an
    /// empty database yields null.
    /// </summary>
    private Project3DML Get1stProject(Project3DMLRepository dbReader, bool multiProjectExistException=true)
    {
        IEnumerable<Project3DML> projects = dbReader.GetProjects();
        if (multiProjectExistException && projects.Count() > 1)
        {
            throw new Exception(
                string.Format(CultureInfo.CurrentCulture, Properties.Strings.OneProjectInSQLite));
        }

        return projects.FirstOrDefault();
    }

    /// <summary>
    /// GetProjection
    /// </summary>
    /// <returns></returns>
    public Projection GetProjection()
    {
        if (_Project == null)
            return null;
        return _Project.Projection;
    }

    /// <summary>
    /// Each call starts a fresh breadth-first walk from the project's start index, and ids restart
    /// at _StartNodeID; nodes are yielded in queue order.
    /// </summary>
    public IEnumerator<Index> GetEnumerator()
    {
        // Tolerance is 1% of MaxBestResolution but at least 0.00001; for MaxBestResolution 0.5 it
        // is 0.005, for 0 it is 0.00001.
        double RESOLUTION_TOLLERANCE = Math.Max(0.00001, MaxBestResolution>0 ? (MaxBestResolution / 100) : 0);
        // A limit of zero or less disables the break at the end of the loop.
        long nodesLimit = Configuration3DML.Instance.Acute_ParseTileLimit;

        _NodeCount = 0; //Count all loaded nodes (including minitree nodes)

        // A FIFO queue makes the walk breadth-first, so parents are always processed, and their
        // ids stamped onto children, before those children.
        Queue<XElement> elements = new Queue<XElement>(); //list of nodes in tree iteration (BFS)
        XElement mt = ConvertDbBlobToXml(_Project.StartMeshIndexId); //start from root and get minitree, add to elements
        elements.Enqueue(mt);
        while (elements.Count > 0)
        {
            XElement node = elements.Dequeue();
            
            var isNodeSkippedByRes=false;
            // Only the start element lacks Skip here, because every child and mini-tree gets it
            // written before it is queued; the start element is given False.
            if (node.Attribute(XmlStrings.Skip) == null)
                
                node.SetAttributeValue(XmlStrings.Skip, Convert.ToString(false));
            else
            {
                var read = GetAttributeValue(node, XmlStrings.Skip);
                isNodeSkippedByRes =  Convert.ToBoolean(read);
            }
            
            _NodesRead++;
            eNodeType type = GetNodeType(node);

            long parentId = -1;
            //take the latest parent ID. Does not uses root information
            if (node.Attribute(XmlStrings.ParentId) != null)
                parentId = Convert2.ToInt64(GetAttributeValue(node, XmlStrings.ParentId));
            else
                node.SetAttributeValue(XmlStrings.ParentId, "-1");

            
            switch (type)
            {
                // The Tid element names another index blob; its XML is queued with this node's
                // parent id and skip flag so its nodes attach where this node sits, while this
                // node itself still goes through the Fid and children steps below.
                case eNodeType.MiniTree:
                    long tid = Convert.ToInt64(GetValue(node, XmlStrings.TID));
                    XElement miniTreeXml = ConvertDbBlobToXml(tid);

                    //get data from parent node (betterment / coarser)
                    miniTreeXml.SetAttributeValue(XmlStrings.ParentId, parentId);
                    miniTreeXml.SetAttributeValue(XmlStrings.Skip, isNodeSkippedByRes);
                    
                    elements.Enqueue(miniTreeXml); //add minitree to list of children from root

                    break;
                case eNodeType.Node:

                    break;
            }

            string sFID = GetValue(node, XmlStrings.FID);
            // A missing or empty Fid becomes -1, meaning the node has no mesh: no Index is built
            // and its children inherit the parent id.
            long FID = string.IsNullOrEmpty(sFID) ? -1 : Convert2.ToInt64(sFID);


            //go over children
            var children = node.Elements(XmlStrings.Node); //add children to pool ~ recursively

            // useful for parentId if this node has no data
            long newNodeId = parentId;
            if (FID >= 0)
            {
                // The candidate id, as an invariant string, is looked up among completed ids; a
                // hit means this node was finished in an earlier run, yet it still consumes an id
                // so numbering stays the same across resumed runs.
                bool skipByResume = ResumeInfo.GetCompletedId((_NodeCount + _StartNodeID).ToString(CultureInfo.InvariantCulture)) != -1;
                var featureClassificator = FeatureClassificator;
                if (skipByResume)
                {
                    FeatureClassificator = null;
                }
                // Id and predictable id are the same value; isLast is true when the node has no
                // TreeNode children.
                var index = this.NodeToIndex(node, _NodeCount + _StartNodeID, _NodeCount + _StartNodeID, !children.Any());
                FeatureClassificator = featureClassificator;
                index.MeshPath = _PathTo3DML;

                // A zero MinRange or Radius keeps the index but marks MeshId -1, and it is still
                // yielded; otherwise the Fid, including 0, becomes the MeshId.
                if (index.MinRange == 0 || index.Radius == 0)
                {
                    if (index.MinRange == 0)
                        _log.Debug("Warning! MinRange Is Zero [MeshId " + index.MeshId + "]. Setting MeshID to -1.");
                    else if (index.Radius == 0)
                        _log.Debug("Warning! Radius Is Zero [MeshId= " + index.MeshId + "]. Setting MeshID to -1.");
                    index.MeshId = -1; // Mark as Bad
                }
                else
                    index.MeshId = FID; //Even if FID is ZERO

                // Parent id -1 holds for the start node and for nodes whose ancestors all lack a
                // Fid; these are recorded as tile roots even when skipped by resume.
                bool isParentNode = parentId == -1;
                if (isParentNode) // Mark as root node
                    _TileNodes.Add(index);
                // update skip status
                index.Skip = !isParentNode && isNodeSkippedByRes && !skipByResume;
                
                // Completed nodes are only counted as skipped and never yielded, though they are
                // added to _TileNodes above when they are roots.
                if (skipByResume)
                {
                    ResumeInfo.ReportSkipped(1);
                }
                else
                {
                    yield return index; //output index for given current node
                }

                // update id of real node (not variant Ids)
                newNodeId = _NodeCount + _StartNodeID;
                // Incremented for every node with a Fid, including bad and resume-skipped ones, so
                // ids and the node limit both count them.
                _NodeCount++; //count real nodes
            }

            double nodeResolution = 0;
            long childrenCount = 0;
            // Each child is stamped with this node's id, or the inherited parent id, and queued;
            // children with positive resolution are summed for the average below.
            foreach (var child in children)
            {
                child.SetAttributeValue(XmlStrings.ParentId, Convert2.ToString(newNodeId));
                var currentNodeResolution = GetNodeResolution(child);
                if (currentNodeResolution > 0)
                {
                    nodeResolution += currentNodeResolution;
                    childrenCount++;
                }

                elements.Enqueue(child);
                
            }

            //check resolution, if to high resolution move on to next node ~ few miniTrees
            var isEmitSkipped = isNodeSkippedByRes;
            // Average over children with positive resolution only: resolutions 0.2, 0.4 and 0 give
            // 0.6 / 2 = 0.3.
            if (nodeResolution > 0 && !isNodeSkippedByRes)
            {
                nodeResolution /= childrenCount;

                // With MaxBestResolution 0.5 and tolerance 0.005, an average of 0.3 is below
                // 0.505, so all children of this node are flagged Skip.
                if (nodeResolution < MaxBestResolution+RESOLUTION_TOLLERANCE)
                {
                    isEmitSkipped = true;
                }
            }

            //skip or not?
            foreach (var child in children)
                child.SetAttributeValue(XmlStrings.Skip, Convert.ToString(isEmitSkipped));
            
            // Checked after each node, so the walk stops once the count of nodes with a Fid
            // reaches the limit; still-queued nodes are never visited.
            if (nodesLimit > 0 && _NodeCount >= nodesLimit)
            {
                _log.Warn("ELMERIO parsing minitree reached node count limit. Breaking.");
                break;
            }
        }
    }

    

    private byte[] ReadMeshStream(long dataFID)
    {
        try
        {
            if (dataFID > 0)
            {
                var aref = _dbReader.GetMesh(_Project, dataFID);
                var stream = aref.GetAwaiter().GetResult();
                if (stream == null)
                {
                    Trace.WriteLine("Warning! Mesh stream is empty. (" + dataFID + ")");
                }

                return stream;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to load Mesh stream!" + Environment.NewLine + ex.Message);
        }
        return null;
    }
    /// <summary>
    /// Saves the stream as XPL2.
    /// </summary>
    /// <param name="nodeID">The node ID.</param>
    /// <param name="dataFID">The data FID.</param>
    /// <returns></returns>
    private string SaveStreamAsXPL2(long nodeID, long dataFID)
    {
        var filePath = "";
        try
        {
            filePath = Path.Combine(_XPL3TempFolder, nodeID + ".xpl2");

            if (dataFID > 0)
            {
                var aref = _dbReader.GetMesh(_Project, dataFID);
                var stream = aref.GetAwaiter().GetResult();

                
                if (stream != null)
                {
                    using (FileStream ws = new FileStream(filePath, FileMode.Create))
                    {
                        ws.Write(stream, 0, stream.Length);
                    }
                }
                else
                {
                    filePath = "";
                }
            }
            else
            {
                filePath = "";
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to convert data to xpl3! (" + filePath + ")" + Environment.NewLine + ex.Message);
            filePath = "";
        }

        return filePath;
    }

    /// <summary>
    /// The non-generic form delegates, so a plain foreach also starts a fresh traversal.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    private Index CreateWatermarkIfNeeded(XElement node, long newId)
    {
        // create watermark model if needed and return indexing

        bool createWatermark = Environment.GetEnvironmentVariable("{F64414C3-6E8F-479A-8C66-E7EB2DCFA92A}") != null;
        var mutexHandle = Environment.GetEnvironmentVariable("{F665C5F9-2550-4D30-BC53-99B6258172E7}");
        if (mutexHandle != null)
        {
            using (var mutexImport = new Mutex())
            {
                mutexImport.SafeWaitHandle = new((IntPtr)long.Parse(mutexHandle, CultureInfo.InvariantCulture), false);
                if (mutexImport.WaitOne(1))
                {
                    createWatermark = false;
                }

                mutexImport.ReleaseMutex();
            }
        }

        if (createWatermark)
        {
            string watermarkFile = Path.Combine(Path.GetTempPath(), "sgj85485j63jklkjh4.xpl3");
            GenerateWatermarkOnce(watermarkFile);

            var index = NodeToIndex(node, newId, newId, false);
            var result = index.Clone();
            result.MeshPath = watermarkFile;
            double wallHeight = result.MaxY - result.MinY;
            double y = result.MaxY + wallHeight / 2;
            result.ScaleX = result.ScaleY = result.ScaleZ = 0.3;
            result.CenterY = y;
            result.MinX = result.CenterX - 2.0374886989593506;
            result.MinY = result.CenterY - 0.6027991771697998;
            result.MinZ = result.CenterZ - 0.1202913150191307;
            result.MaxX = result.CenterX + 2.0374886989593506;
            result.MaxY = result.CenterY + 0.6027991771697998;
            result.MaxZ = result.CenterZ + 0.1202913150191307;
            result.Resolution = 0.0079304602811124649;
            result.MinRange = 536.71311662432222;
            return result;
        }

        return null;
    }

    protected static readonly ILog _log = Logger.CreateLoggerForCurrentClass();

    protected static bool _IsWaterMarkTempFileExists = false;

    private static void GenerateWatermarkOnce(string watermarkFile)
    {
        if (!_IsWaterMarkTempFileExists)
        {
            if (!File.Exists(watermarkFile))
            {
                File.WriteAllBytes(watermarkFile, Properties.Resources._1_sdk);
                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "1.dds"), Properties.Resources._1_dds);
                try
                {
                    File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "2.dds"), Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(Properties.Resources.billboard_front_back_texture_base64.Replace("-----BEGIN CERTIFICATE-----", string.Empty).Replace("-----END CERTIFICATE-----", string.Empty), "[\r\n]", string.Empty)));
                    _IsWaterMarkTempFileExists = true;
                }
                catch
                {
                    string utf7 = System.Text.Encoding.ASCII.GetString(System.Text.Encoding.Unicode.GetBytes(Properties.Resources.billboard_front_back_texture_base64));
                    File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "2.dds"), Convert.FromBase64String(System.Text.RegularExpressions.Regex.Replace(utf7.Replace("-----BEGIN CERTIFICATE-----", string.Empty).Replace("-----END CERTIFICATE-----", string.Empty), "[\r\n]", string.Empty)));
                    _IsWaterMarkTempFileExists = true;
                }
            }
            else
            {
                _IsWaterMarkTempFileExists = true;
            }
        }
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="elementName">Name of the element.</param>
    /// <returns></returns>
    private string GetValue(XElement node, string elementName)
    {
        var element = node.Element(elementName);
        if (element != null)
            return element.Value;
        return null;
    }

    /// <summary>
    /// Gets the attribute value.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="elementName">Name of the element.</param>
    /// <returns></returns>
    private string GetAttributeValue(XElement node, string elementName)
    {
        var element = node.Attribute(elementName);
        return element.Value;
    }
    
    /// <summary>
    /// Resolution is 2 * Radius / MinRange; Radius 5 and MinRange 50 give 0.2. A zero MinRange or
    /// any exception while reading gives 0, which leaves the child out of the parent's average.
    /// </summary>
    private double GetNodeResolution(XElement node)
    {
        try
        {
            double minRange = Convert2.ToDouble(GetValue(node, XmlStrings.MinRange));
            double radius = Convert2.ToDouble(GetValue(node, XmlStrings.Radius));

            if (minRange != 0)
                return (2 * radius) / minRange;
        }
        catch { }
        
        return 0;
    }


    /// <summary>
    /// Builds an Index from a node's elements; ParentId comes from the attribute the enumerator
    /// wrote, so calling this on a node without it fails, and any exception is rethrown with the
    /// node's Fid and the new id.
    /// </summary>
    private Index NodeToIndex(XElement node, long id, long predictableID, bool isLast)
    {
        try
        {
            var sX = GetValue(node, XmlStrings.CenterX);
            var sY = GetValue(node, XmlStrings.CenterY);
            var sZ = GetValue(node, XmlStrings.CenterZ);

            var sParentID = GetAttributeValue(node, XmlStrings.ParentId);

            var sCenterRadiusOriginalMinRange = GetValue(node, XmlStrings.MinRange);

            var idx = new Index()
            {
                Id = id,
                Projection = Projection, ParentId = Convert2.ToInt64(sParentID),
                Source = MeshSource.Original
            };

            idx.IsLast = isLast;

            idx.MinRange = Convert2.ToDouble(GetValue(node, XmlStrings.MinRange));
            idx.CenterY = Convert2.ToDouble(sY);
            idx.CenterZ = Convert2.ToDouble(sZ);
            idx.CenterX = Convert2.ToDouble(sX);


            idx.MinRange = Convert2.ToDouble(sCenterRadiusOriginalMinRange);
            double Radius = Convert2.ToDouble(GetValue(node, XmlStrings.Radius));

            double sx = Convert2.ToDouble(GetValue(node, XmlStrings.SizeX));
            double sy = Convert2.ToDouble(GetValue(node, XmlStrings.SizeY));
            double sz = Convert2.ToDouble(GetValue(node, XmlStrings.SizeZ));

            // Each axis spans center plus or minus the half size divided by the index's ratio for
            // that axis; center 100 and SizeDiv2 10 with a ratio of 1 give 90 to 110.
            idx.MinX = idx.CenterX - sx / (idx.UppToMeterRatioX);
            idx.MaxX = idx.CenterX + sx / (idx.UppToMeterRatioX);
            idx.MinY = idx.CenterY - sy / (idx.UppToMeterRatioY);
            idx.MaxY = idx.CenterY + sy / (idx.UppToMeterRatioY);
            idx.MinZ = idx.CenterZ - sz / (idx.UppToMeterRatioZ);
            idx.MaxZ = idx.CenterZ + sz / (idx.UppToMeterRatioZ);

            // Uses the same 2 * Radius / MinRange rule as GetNodeResolution; with MinRange 0 the
            // resolution keeps the Index default.
            if (idx.MinRange != 0)
            {
                idx.Resolution = (2 * Radius) / idx.MinRange;
            }

            // Layer and item uids tie the index to resume records; the item uid is the same id the
            // enumerator checks for completion.
            idx.PredictableLayerUID = ResumeInfo.PredictableLayerUID;
            idx.PredictableItemUID = Convert2.ToString(predictableID);
            if (FeatureClassificator != null)
            {
                idx.Classification = FeatureClassificator.GetClassification(idx);
            }

            return idx;
        }
        catch (Exception exc)
        {
            throw new Exception(String.Format("Fatal error parsing node fid={0}, new id= {1}", Convert2.ToString(GetValue(node, XmlStrings.FID)), Convert2.ToString(id)), exc);
        }
    }

    

    /// <summary>
    /// Maps Type text: "1" is MiniTree, "2" is Node, a missing element or empty text is None, and
    /// any other text is Other.
    /// </summary>
    private eNodeType GetNodeType(XElement node)
    {
        var typeElement = node.Element(XmlStrings.NodeType);
        var data = typeElement != null ? typeElement.Value : "";
        switch (data)
        {
            case "2":
                return eNodeType.Node;
            case "1":
                return eNodeType.MiniTree;
            case "":
                return eNodeType.None;
            default:
                return eNodeType.Other;
        }
    }

    /// <summary>
    /// Returns the project box as MinX, MinY, MinZ, MaxX, MaxY, MaxZ, or null when there is no
    /// project.
    /// </summary>
    public double[] GetBBox()
    {
        if (_Project != null)
        {
            return new double[] { _Project.MinX, _Project.MinY, _Project.MinZ, _Project.MaxX, _Project.MaxY, _Project.MaxZ };
        }
        return null;
    }


    public int BuildAlgorithm { get; set; }
    public bool ReadMinRange { get; set; }

    
    /// <summary>
    /// Names looked up as child elements of the decoded XML nodes, except ParentId and Skip, which
    /// the enumerator writes and reads as attributes.
    /// </summary>
    protected class XmlStringsV3
    {
        public string NodeType => "Type";
        public string CenterX => "Center_x";
        public string CenterY => "Center_y";
        public string CenterZ => "Center_z";
        public string Radius => "Radius";
        public string SizeX => "SizeDiv2_x";
        public string SizeY => "SizeDiv2_y";
        public string SizeZ => "SizeDiv2_z";
        public string FID => "Fid";
        public string TID => "Tid";
        public string MinRange => "MinRange";
        public string Tile => "Tile";
        public string Node => "TreeNode";
        public string ParentId => "ParentId";
        public string Level => "Level";
        public string Skip => "Skip";
    }

    private long GetMaxMeshID()
    {
        try
        {
            using (var connection = _dbDriver.Adapter.OpenConnection(_dbDriver.ConnectionString))
                using (var cmd = _dbDriver.Adapter.Command(connection, String.Format(CultureInfo.InvariantCulture, "select max(Id) from {0}_Mesh", _Project.TablePrefix)))
                    return _dbDriver.Adapter.To<long>(cmd.ExecuteScalar());
        }
        catch (Exception exc)
        {
            _log.Error("Failed to count ELMERIO nodes!", exc);
        }
        return -1;
    }

    /// <summary>
    /// Counts every row of the project's mesh table, named by its TablePrefix, whether or not the
    /// tree reaches it; any error is logged and -1 is returned.
    /// </summary>
    public long GetNodesCount()
    {
        try
        {
            using (var connection = _dbDriver.Adapter.OpenConnection(_dbDriver.ConnectionString))
                using (var cmd = _dbDriver.Adapter.Command(connection, String.Format(CultureInfo.InvariantCulture, "select count(id) from {0}_Mesh", _Project.TablePrefix)))
                    return _dbDriver.Adapter.To<long>(cmd.ExecuteScalar());
        }
        catch (Exception exc)
        {
            _log.Error("Failed to count ELMERIO nodes!", exc);
        }
        return -1;
    }

    /// <summary>
    /// Runs its own walk from the start index and counts nodes with a Fid without descending below
    /// them, so a data-less root with two data children counts 2; mini-tree blobs are still
    /// expanded even under a node with a Fid.
    /// </summary>
    public long GetTilesCount()
    {
        if (_CountOnce)
            return _TilesCounter;
        _CountOnce = true;

        Queue<XElement> elements = new Queue<XElement>();
        XElement mt = ConvertDbBlobToXml(_Project.StartMeshIndexId);
        elements.Enqueue(mt);
        while (elements.Count > 0)
        {
            XElement node = elements.Dequeue();

            eNodeType type = GetNodeType(node);
            switch (type)
            {
                case eNodeType.MiniTree:
                    long tid = Convert.ToInt64(GetValue(node, XmlStrings.TID));
                    XElement miniTreeXml = ConvertDbBlobToXml(tid);
                    elements.Enqueue(miniTreeXml); //add minitree to list of children from root

                    break;
                case eNodeType.Node:

                    break;
            }

            string sFID = GetValue(node, XmlStrings.FID);
            long FID = string.IsNullOrEmpty(sFID) ? -1 : Convert2.ToInt64(sFID);

            if (FID >= 0)
            {
                _TilesCounter++;
            }
            else
            {
                //go over children
                foreach (var child in node.Elements(XmlStrings.Node))
                    elements.Enqueue(child); //add children to pool ~ recursively
            }
        }

        return _TilesCounter;
    }

    /// <summary>
    /// Loads the index blob for the given id, has the native library render it as text, frees the
    /// native node, then parses the copied string as XML.
    /// </summary>
    private XElement ConvertDbBlobToXml(long TID)
    {
        var bytes = _dbReader.GetMeshIndex(_Project, TID).GetAwaiter().GetResult();
        IntPtr xmlNode = Terra3DMLIndexExportXml(bytes, (uint)bytes.Length, out IntPtr outXml);
        string xml = Marshal.PtrToStringUni(outXml);
        Terra3DMLXmlDelete(xmlNode);

        return XElement.Parse(xml);
    }

    /// <summary>
    /// Yields only what an earlier enumeration collected; before any enumeration it yields nothing.
    /// </summary>
    public IEnumerable<Index> GetTileNodes()
    {
        foreach (var tileNode in _TileNodes)
        {
            yield return tileNode;
        }
    }
}
