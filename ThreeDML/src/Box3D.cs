namespace ThreeDML
{
    /// <summary>
    /// Uses 3DML axes: Y is the height and Z is the 2-D north, as Box2D.ToBox3D fills it.
    /// </summary>
    public class Box3D
    {
        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MinZ { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        public double MaxZ { get; set; }
    }
}
