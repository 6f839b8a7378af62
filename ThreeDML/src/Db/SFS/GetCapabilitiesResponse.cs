/*
 * Parses a capabilities XML document into a list of project dictionaries, one per MeshLayer
 * element, each keyed by the column names a project row uses. The constructor finds each MeshLayer
 * anywhere in the document and calls ExtractProject, which reads name, bounding box, projection,
 * version, GUID, resolution range and start mesh index, then collects its feature layers through
 * ExtractFeatureLayer. Numbers are parsed with the invariant culture, and a missing element or
 * attribute surfaces as an exception.
 */
namespace ThreeDML.Db.SFS
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.Linq;

    internal class GetCapabilitiesResponse
    {
        static XNamespace sfs = "http://www.skylineglobe.com/sfs-schema";

        public List<Dictionary<string, object>> Projects { get; private set; }

        public GetCapabilitiesResponse(string capabilitiesDocument)
        {
            Projects = new List<Dictionary<string, object>>();

            XDocument doc = XDocument.Parse(capabilitiesDocument);

            foreach (XElement xmlProject in doc.Descendants(sfs + "MeshLayer"))
            {
                var project = ExtractProject(xmlProject);
                Projects.Add(project);
            }
        }

        private Dictionary<string, object> ExtractProject(XElement xmlProjectElement)
        {
            Dictionary<string, object> project = new Dictionary<string, object>();

            // The project is added to Projects only after this returns, so Count is its zero-based
            // position; the first MeshLayer gets Id 0, the second 1.
            project["Id"] = Projects.Count;
            project["Name"] = xmlProjectElement.Element(sfs + "Name").Value;
            // Prefix, Tags and CheckSum have no source in the document and are set empty; State is
            // always Ready.
            project["Prefix"] = string.Empty;
            XElement xmlBoundingBox = xmlProjectElement.Element(sfs + "BoundingBox");
            project["MinX"] = double.Parse(xmlBoundingBox.Attribute("minx").Value, CultureInfo.InvariantCulture);
            project["MinY"] = double.Parse(xmlBoundingBox.Attribute("miny").Value, CultureInfo.InvariantCulture);
            project["MinZ"] = double.Parse(xmlBoundingBox.Attribute("minz").Value, CultureInfo.InvariantCulture);
            project["MaxX"] = double.Parse(xmlBoundingBox.Attribute("maxx").Value, CultureInfo.InvariantCulture);
            project["MaxY"] = double.Parse(xmlBoundingBox.Attribute("maxy").Value, CultureInfo.InvariantCulture);
            project["MaxZ"] = double.Parse(xmlBoundingBox.Attribute("maxz").Value, CultureInfo.InvariantCulture);
            project["Projection"] = xmlProjectElement.Element(sfs + "SRS").Value;
            project["Version"] = xmlProjectElement.Element(sfs + "MeshVersion").Value;
            project["GUID"] = Guid.Parse(xmlProjectElement.Element(sfs + "GUID").Value);
            project["Tags"] = string.Empty;
            project["Description"] = xmlProjectElement.Element(sfs + "Title").Value;
            XElement xmlResolution = xmlProjectElement.Element(sfs + "Resolution");
            // The resolution element's min attribute becomes the best resolution and max the
            // worst.
            project["BestResolution"] = double.Parse(xmlResolution.Attribute("min").Value, CultureInfo.InvariantCulture);
            project["WorstResolution"] = double.Parse(xmlResolution.Attribute("max").Value, CultureInfo.InvariantCulture);
            project["StartMeshIndexId"] = long.Parse(xmlProjectElement.Element(sfs + "StartMeshIndexId").Value, CultureInfo.InvariantCulture);
            project["State"] = (int)Project3DMLState.Ready;
            project["CheckSum"] = string.Empty;

            List<Dictionary<string, object>> featureLayers = new List<Dictionary<string, object>>();
            // Descendants matches FeatureLayer elements at any depth under this MeshLayer, not
            // only direct children.
            foreach (XElement xmlFeatureLayer in xmlProjectElement.Descendants(sfs + "FeatureLayer"))
            {
                featureLayers.Add(ExtractFeatureLayer(xmlFeatureLayer));
            }
            project["FeatureLayers"] = featureLayers;

            return project;
        }

        private Dictionary<string, object> ExtractFeatureLayer(XElement featureLayerElement)
        {
            Dictionary<string, object> featureLayer = new Dictionary<string, object>();

            featureLayer["Id"] = long.Parse(featureLayerElement.Element(sfs + "Index").Value, CultureInfo.InvariantCulture);
            // Same value as the owning project's Id, since Projects.Count has not changed yet.
            featureLayer["ProjectId"] = Projects.Count;
            featureLayer["Name"] = featureLayerElement.Element(sfs + "Title").Value;
            // Id and Idx both come from the Index element.
            featureLayer["Idx"] = long.Parse(featureLayerElement.Element(sfs + "Index").Value, CultureInfo.InvariantCulture);
            featureLayer["TableName"] = featureLayerElement.Element(sfs + "Name").Value;
            featureLayer["Tolerance"] = -1; // hack: fake value for an esoteric Project3DMLFeatureLayer prop
            // The UID is Idx as text, e.g. Index 3 gives "3".
            featureLayer["PredictableLayerUID"] = featureLayer["Idx"].ToString();

            return featureLayer;
        }
    }
}
