/*
 * Extension helpers on Projection that substitute fixed results when the projection has no
 * positive authority code or an empty WKT.
 */
namespace ThreeDML
{
    using UIBase;

    internal static class ProjectionExtentions
    {
        public static int GetAuthoritySrid(this Projection projection)
        {
            return projection.GetAuthorityCode();
        }

        public static string GetAuthorityName(this Projection projection)
        {
            // A code of zero or below counts as having no authority, so the fixed internal name is
            // returned instead.
            if (projection.GetAuthoritySrid() > 0)
            {
                return projection.GetAuthorityName();
            }

            return "Skyline_ELMERIO_Internal";
        }

        public static string GetProj4(this Projection projection)
        {
            // An empty WKT returns an empty string without calling ExportToProj4.
            if (projection.WKT == string.Empty)
            {
                return string.Empty;
            }

            return projection.ExportToProj4();
        }
    }
}
