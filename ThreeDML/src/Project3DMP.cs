namespace ThreeDML
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Xml.Linq;
    using ThreeDML.Acute;
    using ThreeDML.FeatureLayer;
    using UIBase;

    /// <summary>
    /// Represents the project file.
    /// </summary>
    public class Project3DMP
    {
        #region Properties

        /// <summary>
        /// Gets path of the project file.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        private string Path { get; set; }

        /// <summary>
        /// Gets or sets the project XML.
        /// </summary>
        /// <value>
        /// The project XML.
        /// </value>
        private XElement ProjectXML { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Project3DMP"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public Project3DMP(string path)
        {
            // The whole file is loaded and parsed once here; a missing or malformed file throws
            // from the constructor, and later edits to the file are not seen.
            this.Path = path;
            this.ProjectXML = XDocument.Load(this.Path).Root;
        }

        #endregion

        /// <summary>
        /// Gets bounding box.
        /// </summary>
        /// <returns>double[size] bound.</returns>
        public double[] GetBBox()
        {
            // Extremes start inverted so the first source always replaces them; if none is used,
            // minX stays at MaxValue and the method returns null.
            double minX = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxZ = double.MinValue;

            var targetProj = this.Projection;

            using (ProjectionService ps = new ProjectionService())
            {
                foreach (var source in this.ProjectXML.Descendants(ns + "Source"))
                {
                    // Classification sources hold no geometry of their own, so they do not count
                    // toward the extent.
                    if (source.Element(ns + "Type").Value == "Classification")
                    {
                        continue;
                    }

                    double[][] bboxs = null;
                    string path = source.Element(ns + "SourcePath").Value;
                    // Each source carries its own WKT, so its box is reprojected to the project
                    // projection before it is merged.
                    var proj = new Projection(source.Element(ns + "Projection").Element(ns + "WKT").Value);

                    var ext = System.IO.Path.GetExtension(path);
                    if (!string.IsNullOrEmpty(ext))
                    {
                        // The extension is lower-cased so ".XML" and ".xml" take the same branch.
                        ext = ext.ToLowerInvariant();
                    }

                    switch (ext)
                    {
                        case ".xml":
                            {
                                IHirarchialMeshParser parser = new AcuteParser();
                                parser.Init(path, proj, null, 0);
                                var tmp = parser.GetBBox();
                                // Acute boxes are read as {x0, y0, z0, x1, y1, z1}: X from indexes
                                // 0 and 3, the second axis from 2 and 5.
                                bboxs = new double[2][] { new double[2] { tmp[0], tmp[3] }, new double[2] { tmp[2], tmp[5] } };
                                break;
                            }

                        case ".elmerio":
                            {
                                IHirarchialMeshParser parser = new _ELMERIOParser();
                                parser.Init(path, proj, null, 0);
                                var tmp = parser.GetBBox();
                                // The store's box is {x0, y0, z0, x1, y1, z1} with Y up, so the second
                                // axis comes from 2 and 5, as in the Acute branch.
                                bboxs = new double[2][] { new double[2] { tmp[0], tmp[3] }, new double[2] { tmp[2], tmp[5] } };
                                break;
                            }

                        default:
                            {
                                using (IFeatureLayerParser parser = FeatureLayerParser.Create(path, proj))
                                {
                                    var tmp = parser.GetBBox();

                                    // Create the bounding box with inclusive bounds:
                                    if (tmp.Length != 4)
                                    {
                                        // Only 4-value boxes are accepted; any other length skips
                                        // this source without affecting the extent.
                                        continue;
                                    }

                                    // Feature layers report {minX, maxX, minY, maxY}, so bboxs[0]
                                    // holds the X pair and bboxs[1] the second-axis pair.
                                    bboxs = new double[2][] { new double[2] { tmp[0], tmp[2] }, new double[2] { tmp[1], tmp[3] } };
                                    break;
                                }
                            }
                    }

                    // Reproject bounding box to target projection
                    ps.Reproject(proj, targetProj, bboxs[0], bboxs[1]);

                    // Both corners are compared, because reprojection can swap which value is the
                    // smaller.
                    minX = new double[] { bboxs[0][0], bboxs[0][1], minX }.Min();
                    minZ = new double[] { bboxs[1][0], bboxs[1][1], minZ }.Min();
                    maxX = new double[] { bboxs[0][1], bboxs[0][0], maxX }.Max();
                    maxZ = new double[] { bboxs[1][1], bboxs[1][0], maxZ }.Max();
                }
            }

            // No source added a box, so there is no extent to return.
            if (minX == double.MaxValue)
            {
                return null;
            }

            // Order is {minX, minZ, maxX, maxZ}, all in the project projection.
            return new double[] { minX, minZ, maxX, maxZ };
        }

        /// <summary>
        /// Gets the projection of the project.
        /// </summary>
        public Projection Projection
        {
            get
            {
                // An absent Projection element gives an empty WKT instead of throwing.
                return new Projection(this.ToString(this.ProjectXML.Element(ns + "Projection")?.Element(ns + "WKT")));
            }
        }

        /// <summary>
        /// Gets the tags of the project.
        /// </summary>
        public string Tags
        {
            get
            {
                return this.ToString(this.ProjectXML.Element(ns + "Tags"));
            }
        }

        /// <summary>
        /// Gets the description of the project.
        /// </summary>
        public string Description
        {
            get
            {
                return this.ToString(this.ProjectXML.Element(ns + "Description"));
            }
        }

        /// <summary>
        /// Gets the output path of the project.
        /// </summary>
        public string OutputPath
        {
            get
            {
                return this.ToString(this.ProjectXML.Element(ns + "OutputPath"));
            }
        }

        /// <summary>
        /// Returns value of the xml element.
        /// </summary>
        /// <param name="element">The XElement instance.</param>
        /// <returns>The value.</returns>
        private string ToString(XElement element)
        {
            if (element != null)
            {
                // Absent elements give an empty string, so the getters above never return null.
                return element.Value;
            }

            return string.Empty;
        }

        #region private field

        /// <summary>
        /// Every element lookup must be qualified with this namespace or it finds nothing.
        /// </summary>
        private static XNamespace ns = "http://www.skylineglobe.com/schema-elmerio";
        #endregion
    }
}
