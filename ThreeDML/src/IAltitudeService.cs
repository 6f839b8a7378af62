using UIBase;

namespace ThreeDML;

/// <summary>
/// Interface serving as facade for accessing altitude from different sources.
/// Defines methods that allow to access DEM (terrain height) for given 2D projected coordinates.
/// </summary>
public interface IAltitudeService
{
    /// <summary>
    /// Queries the Digital Elevation Model (DEM) service for altitude of point.
    /// </summary>
    /// <param name="sourceProjection">The source projection.</param>
    /// <param name="x">The x coordinate</param>
    /// <param name="y">The y coordinate</param>
    /// <returns>DEM height at this point. May be negative, if the terrain goes below the sea level.</returns>
    /// <exception cref="System.ComponentModel.Win32Exception">Thrown on reading/writing errors.</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">Thrown if specified projection is unknown, or coordinates are invalid.</exception>
    double GetPointAltitude(Projection sourceProjection, double x, double y);
}
