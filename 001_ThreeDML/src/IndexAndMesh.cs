namespace ThreeDML
{
    public class IndexAndMesh
    {
        public Index Index { get; set; }

        public Mesh Mesh { get; set; }
    }
}
