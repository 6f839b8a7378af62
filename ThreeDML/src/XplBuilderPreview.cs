/*
 * Produces preview meshes that hold no geometry, only a small XML description of where the mesh
 * file is and its extents. The data is prefixed with "ML00" and encoded as UTF-8. Mesh paths are
 * rewritten to UNC form through a per-drive-root cache shared by the threads converting meshes.
 * Resolution is computed from configuration and the index's radius and range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ThreeDML
{
    using UIBase;

    internal class XplBuilderPreview : IXplBuilder, IDisposable
    {

        private static log4net.ILog logger = Logger.CreateLoggerForCurrentClass();
        private Dictionary<string, string> uncPathCache = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        #region Public Properties

        public bool CanRecalculateResolution
        {
            get { return false; }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// A missing mesh file only logs a warning; the payload is built anyway.
        /// </summary>
        public IList<IndexAndMesh> Convert2XPL(Index index, UIBase.Projection targetProjection = null)
        {
            var meshPath = ToUNCPath(index.MeshPath);
            // Nine values are laid out as min offsets X, Y, Z, then max offsets X, Y, Z, then
            // centre X, Y, Z. They are written as item0…item8.
            var dimentions = new double[] { index.RadiusMinX, index.RadiusMinY, index.RadiusMinZ, index.RadiusMaxX, index.RadiusMaxY, index.RadiusMaxZ, index.CenterX, index.CenterY, index.CenterZ };
            if (!File.Exists(meshPath))
            {
                logger.Warn(string.Format(CultureInfo.CurrentCulture, Properties.Strings.XplBuilderPreview_FileNotFound, meshPath));
            }

            // The path is XML-escaped, and numbers use the invariant culture, so decimals always
            // use a dot.
            string payload = string.Format(CultureInfo.InvariantCulture, "<mesh><path>{0}</path><dimensions>{1}</dimensions></mesh>", System.Security.SecurityElement.Escape(meshPath), String.Join(string.Empty, dimentions.Select((d, i) => String.Format(CultureInfo.InvariantCulture, "<item{0}>{1}</item{0}>", i, d))));
            var result = new IndexAndMesh { Index = index, Mesh = new Mesh() };
            // Resolution is coefficient × 2 × Radius ÷ MinRange. For example, Radius 50 and
            // MinRange 10 give the coefficient × 10. A zero MinRange gives an infinite or NaN
            // double, not an exception.
            index.Resolution = Configuration3DML.Instance.QuadTree_MinRangeCoefficient * 2 * index.Radius / index.MinRange;
            result.Mesh.Data = System.Text.Encoding.UTF8.GetBytes("ML00" + payload);
            return new List<IndexAndMesh> { result };
        }

        public void InitState()
        {
        }

        #endregion Public Methods

        #region Public Methods

        /// <summary>
        /// Null, empty and whitespace paths are returned unchanged. Each distinct root is converted
        /// once, compared case-insensitively, and stored with trailing slashes trimmed and exactly
        /// one separator appended.
        /// </summary>
        public string ToUNCPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            string pathRoot = System.IO.Path.GetPathRoot(path);
            // Meshes are converted on several threads at once: the cache is shared by them.
            lock (uncPathCache)
            {
                if (!uncPathCache.ContainsKey(pathRoot))
                {
                    uncPathCache[pathRoot] = UNCHelper.ConvertPathToUNC(pathRoot).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                }
                // A relative path has an empty root; its cache entry is still created, but the
                // path comes back unchanged.
                if (pathRoot != string.Empty)
                {
                    return path.Replace(pathRoot, uncPathCache[pathRoot]);
                }
            }
            return path;
        }

        public void Dispose()
        {
        }

        #endregion Public Methods
    }
}
