/*
 * Declares producing a list of mesh classifications for one index.
 */
using ThreeDML.Pyramid;

namespace ThreeDML;

public interface IXplBuilderFeatureClassificator
{
    List<MeshClassification> GetClassification(Index index);
}
