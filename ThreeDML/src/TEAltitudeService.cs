/*
 * Looks up the terrain ground height at a point through a dynamic TerraExplorer world object,
 * after setting the source coordinate system from the given projection's WKT.
 */
namespace ThreeDML
{
    using UIBase;

    /// <summary>
    /// TerraExplorer 8.X altitude service.
    /// </summary>
    public class TEAltitudeService : IAltitudeService
    {
        private dynamic SGWorld;

        public TEAltitudeService(dynamic sgworld)
        {
            SGWorld = sgworld;
        }

        public double GetPointAltitude(Projection sourceProjection, double x, double y)
        {
            // Without a world object, every query returns 0 instead of failing.
            if (SGWorld == null)
            {
                return 0d;
            }

            SGWorld.CoordServices.SourceCoordinateSystem = SGWorld.CoordServices.CreateCoordinateSystem(sourceProjection.WKT);

            dynamic position = SGWorld.Terrain.GetGroundHeightInfo(x, y, 2, false);
            // The altitude type is changed before the value is read, so the returned altitude
            // follows that type.
            position.Position.ChangeAltitudeType(3);
            return position.Position.Altitude;
        }
    }
}
