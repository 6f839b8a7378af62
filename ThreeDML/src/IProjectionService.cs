using UIBase;

namespace ThreeDML;

/// <summary>
/// Interface serving as facade for projection used in ELMERIO documents onto coordinates, which can be read from Houdini Viewer or other sources.
/// </summary>
public interface IProjectionService : IDisposable
{
    /// <summary>
    /// Reprojects the 3D model from its original source projection to target projection, converting units between these two projections.
    /// </summary>
    /// <param name="feature">Converted model.</param>
    /// <param name="targetProjection">The target projection.</param>
    void Reproject(Feature feature, Projection targetProjection);

    /// <summary>
    /// Convert bounding box from index to targeted projection.
    /// </summary>
    /// <param name="index">Converted index.</param>
    /// <param name="Projection">The target projection.</param>
    /// <returns></returns>
    double[][] ReprojectCoordinates(Index index, Projection Projection);
}
