namespace ThreeDML
{
    using System.Collections.Generic;

    /// <summary>
    /// The features of one classification layer that touch a mesh.
    /// </summary>
    public class MeshClassification
    {
        public IEnumerable<Feature> Features { get; set; }

        public Project3DMLFeatureLayer Layer { get; set; }
    }
}
