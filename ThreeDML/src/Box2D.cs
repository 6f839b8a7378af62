namespace ThreeDML
{
    public class Box2D
    {
        public double MinX { get; set; }

        public double MinY { get; set; }

        public double MaxX { get; set; }

        public double MaxY { get; set; }

        /// <summary>
        /// The box in 3DML axes: the 2-D Y (north) is the 3-D Z, and the height is unbounded.
        /// </summary>
        public Box3D ToBox3D()
        {
            return new Box3D { MinX = MinX, MaxX = MaxX, MinZ = MinY, MaxZ = MaxY, MinY = double.MinValue, MaxY = double.MaxValue };
        }
    }
}
