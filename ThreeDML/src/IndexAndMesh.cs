namespace ThreeDML
{
    public class IndexAndMesh
    {
        public Index Index { get; set; }

        /// <summary>
        /// An empty mesh (no data) unless one is given.
        /// </summary>
        public Mesh Mesh { get; set; } = new Mesh();
    }
}
