/*
 * Axis-aligned 3D box that cuts itself at its midpoint into eight equal child boxes and sorts
 * indexes into them by their center points. ChildNodes builds new boxes on every read, so nodes
 * are compared by their six bounds through Equals and GetHashCode. This lets the lookup from
 * PartitionIndexesToChildNodes group indexes under children made by separate calls. World gives
 * the fixed root box for a projection.
 */
using UIBase;

namespace ThreeDML.Pyramid
{
    public class QuadTreeNode
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }

        public QuadTreeNode(double minx, double miny, double minz, double maxx, double maxy, double maxz)
        {
            MinX = minx;
            MinY = miny;
            MinZ = minz;
            MaxX = maxx;
            MaxY = maxy;
            MaxZ = maxz;
        }

        public Box3D ToBox3D()
        {
            return new Box3D { MinX = MinX, MinY = MinY, MinZ = MinZ, MaxX = MaxX, MaxY = MaxY, MaxZ = MaxZ };
        }

        /// <summary>
        /// Builds eight new nodes on each read; nothing is stored.
        /// </summary>
        public IEnumerable<QuadTreeNode> ChildNodes
        {
            get
            {
                return BuildChildNodes();
            }
        }

        public ILookup<QuadTreeNode, Index> PartitionIndexesToChildNodes(IEnumerable<Index> indexes, double resolutionLimit, int buildAlgorithm)
        {
            // With buildAlgorithm 0 and exactly one index, that index goes under the null key
            // without any resolution test.
            if(buildAlgorithm == 0 && indexes.Count() == 1)
            {
                return indexes.ToLookup(i => (QuadTreeNode)null);
            }
            
            double centerX = MinX + (MaxX - MinX) / 2;
            double centerY = MinY + (MaxY - MinY) / 2;
            double centerZ = MinZ + (MaxZ - MinZ) / 2;

            return indexes.ToLookup(index =>
            {
                // Indexes whose Resolution reaches resolutionLimit map to the null key; all others
                // map to one of the eight children.
                if (index.Resolution >= resolutionLimit)
                {
                    return null;
                }

                // A center exactly on the midpoint counts as the upper half on that axis.
                int x_test = index.CenterX < centerX ? 0 : 1;
                int z_test = index.CenterZ < centerZ ? 0 : 1;
                int y_test = index.CenterY < centerY ? 0 : 1;

                // The bits are y, z, x from high to low, matching the order of BuildChildNodes.
                // For example, x at or above the middle, y below it and z at or above it give 0 +
                // 2 + 1 = 3: the fourth child, spanning the upper X half, lower Y half and upper Z
                // half.
                int index_number = (y_test << 2) + (z_test << 1) + x_test;

                // A fresh set of children is built for each index, but the key still groups with
                // the others because equality is by bounds.
                return ChildNodes.Skip(index_number).First();
            });
        }

        public bool Contains(Index index)
        {
            // Bounds are inclusive, so a center lying on a shared face is contained by both
            // neighbouring boxes.
            return (index != null &&
                MinX <= index.CenterX && index.CenterX <= MaxX &&
                MinY <= index.CenterY && index.CenterY <= MaxY &&
                MinZ <= index.CenterZ && index.CenterZ <= MaxZ);
        }

        public bool Contains(QuadTreeNode node)
        {
            // True when the other box lies fully inside this one; touching faces are allowed.
            return (node != null && MinX <= node.MinX && node.MaxX <= MaxX &&
                MinY <= node.MinY && node.MaxY <= MaxY &&
                MinZ <= node.MinZ && node.MaxZ <= MaxZ);
        }

        private IEnumerable<QuadTreeNode> BuildChildNodes()
        {
            double HalfWidthX = (MaxX - MinX) / 2;
            double HalfWidthY = (MaxY - MinY) / 2;
            double HalfWidthZ = (MaxZ - MinZ) / 2;

            yield return new QuadTreeNode(MinX, MinY, MinZ, MinX + HalfWidthX, MinY + HalfWidthY, MinZ + HalfWidthZ);
            yield return new QuadTreeNode(MaxX - HalfWidthX, MinY, MinZ, MaxX, MinY + HalfWidthY, MinZ + HalfWidthZ);
            yield return new QuadTreeNode(MinX, MinY, MaxZ - HalfWidthZ, MinX + HalfWidthX, MinY + HalfWidthY, MaxZ);
            yield return new QuadTreeNode(MaxX - HalfWidthX, MinY, MaxZ - HalfWidthZ, MaxX, MinY + HalfWidthY, MaxZ);
            yield return new QuadTreeNode(MinX, MaxY - HalfWidthY, MinZ, MinX + HalfWidthX, MaxY, MinZ + HalfWidthZ);
            yield return new QuadTreeNode(MaxX - HalfWidthX, MaxY - HalfWidthY, MinZ, MaxX, MaxY, MinZ + HalfWidthZ);
            yield return new QuadTreeNode(MinX, MaxY - HalfWidthY, MaxZ - HalfWidthZ, MinX + HalfWidthX, MaxY, MaxZ);
            yield return new QuadTreeNode(MaxX - HalfWidthX, MaxY - HalfWidthY, MaxZ - HalfWidthZ, MaxX, MaxY, MaxZ);
        }

        public override bool Equals(object obj)
        {
            var qn = obj as QuadTreeNode;

            if (qn == null)
            {
                return false;
            }
            return (MinX == qn.MinX && MinY == qn.MinY && MinZ == qn.MinZ && MaxX == qn.MaxX && MaxY == qn.MaxY && MaxZ == qn.MaxZ);
        }

        public override int GetHashCode()
        {
            return string.Join(" ", new[] { MinX, MinY, MinZ, MaxX, MaxY, MaxZ }).GetHashCode();
        }

        public QuadTreeNode Clone()
        {
            // A shallow copy is complete here, since the node holds only six doubles.
            return (QuadTreeNode)this.MemberwiseClone();
        }

        public static QuadTreeNode World(Projection projection)
        {
            // The non-planar box keeps the planar Y range but uses other X and Z ranges, so its
            // midpoint is 0 in X and Y and -90 in Z.
            if (projection.IsPlanar())
            {
                return new QuadTreeNode(-40000000, -40000000, -40000000, 40000000, 40000000, 40000000);
            }
            else
            {
                //Latitude, Longitude coordinates
                return new QuadTreeNode(-180, -40000000, -270, 180, 40000000, 90);
            }
        }
    }
}
