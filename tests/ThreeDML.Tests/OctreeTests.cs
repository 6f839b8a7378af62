using System.Linq;
using ThreeDML.Pyramid;
using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class OctreeTests
    {
        /// <summary>
        /// Resolution defaults to 1; only the centre and resolution decide where an index goes in
        /// these tests.
        /// </summary>
        private static Index At(double x, double y, double z, double resolution = 1)
        {
            return new Index { CenterX = x, CenterY = y, CenterZ = z, Resolution = resolution };
        }

        [Fact]
        public void WorldCoversPlanarMetresOrGeographicDegrees()
        {
            // A projected system (32633) gets a cube of ±4e7 on every axis.
            var planar = QuadTreeNode.World(new Projection(32633));
            Assert.Equal(new QuadTreeNode(-4e7, -4e7, -4e7, 4e7, 4e7, 4e7), planar);
            // A geographic system (4326) gets degrees on X (-180..180) and Z (-270..90) but keeps
            // ±4e7 on Y.
            var geographic = QuadTreeNode.World(new Projection(4326));
            Assert.Equal(new QuadTreeNode(-180, -4e7, -270, 180, 4e7, 90), geographic);
            Assert.True(geographic.Contains(At(15, 100, 52)));
            // X = 190 lies past the 180 edge, so the point is outside even though Y and Z fit.
            Assert.False(geographic.Contains(At(190, 100, 52)));
        }

        [Fact]
        public void IndexesGoToTheOctantOfTheirCentreUnlessCoarseEnough()
        {
            // The node spans 0..8 on each axis, so its children split at 4.
            var node = new QuadTreeNode(0, 0, 0, 8, 8, 8);
            var low = At(1, 1, 1);
            var highEastNorth = At(7, 7, 7);
            // X and Z high with Y low: in these boxes Z carries north and Y carries height.
            var eastNorthLow = At(7, 1, 7);
            var coarse = At(7, 7, 7, resolution: 4);
            // With these arguments, an index of resolution 4 stays in this node under the null
            // key. The others go to the child holding their centre.
            var lookup = node.PartitionIndexesToChildNodes(new[] { low, highEastNorth, eastNorthLow, coarse }, 4, 1);

            Assert.Equal(new[] { low }, lookup[new QuadTreeNode(0, 0, 0, 4, 4, 4)]);
            Assert.Equal(new[] { highEastNorth }, lookup[new QuadTreeNode(4, 4, 4, 8, 8, 8)]);
            Assert.Equal(new[] { eastNorthLow }, lookup[new QuadTreeNode(4, 0, 4, 8, 4, 8)]);
            Assert.Equal(new[] { coarse }, lookup[null]);
            // Partitioning always creates all eight children, even the empty ones.
            Assert.Equal(8, node.ChildNodes.Count());

            // With 0 as the last argument, even a fine index stays under the null key.
            var single = node.PartitionIndexesToChildNodes(new[] { low }, 4, 0);
            Assert.Equal(new[] { low }, single[null]);
        }
    }
}
