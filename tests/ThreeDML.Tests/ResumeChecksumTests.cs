using UIBase;
using Xunit;

namespace ThreeDML.Tests
{
    public class ResumeChecksumTests
    {
        /// <summary>
        /// A classification source is added so that the hash covers more than the mesh layer.
        /// </summary>
        private static Create3DML Build(string meshPath, string meshTitle, double bestResolution = 0.5)
        {
            var create = new Create3DML { Projection = new Projection(32633), BestResolution = bestResolution };
            create.MeshLayerSources.Add(new DataSourceMesh(meshPath, meshTitle, null));
            create.ClassificationLayerSources.Add(new DataSourceClassification("roads", "roads.shp", null, 1.5));
            return create;
        }

        [Fact]
        public void SameSettingsGiveTheSameChecksum()
        {
            // ObjectHash must be deterministic across separate instances, or every resume would
            // look changed.
            var checksum = ObjectHash.CalculateHash(Build("city/index.xml", "City"));
            Assert.Equal(checksum, ObjectHash.CalculateHash(Build("city/index.xml", "City")));
            // The mesh title is not part of the settings that a resume must match.
            Assert.Equal(checksum, ObjectHash.CalculateHash(Build("city/index.xml", "Other title")));
            // A different mesh path, a different best resolution or a different projection must
            // each change the checksum.
            Assert.NotEqual(checksum, ObjectHash.CalculateHash(Build("town/index.xml", "City")));
            Assert.NotEqual(checksum, ObjectHash.CalculateHash(Build("city/index.xml", "City", 0.25)));

            var otherProjection = Build("city/index.xml", "City");
            otherProjection.Projection = new Projection(32632);
            Assert.NotEqual(checksum, ObjectHash.CalculateHash(otherProjection));
            // The default name for the unclassified layer is expected to be "Unclassified".
            Assert.Equal("Unclassified", new Create3DML().UnclassifiedLayerName);
        }
    }
}
