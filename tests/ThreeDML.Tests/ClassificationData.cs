using System.IO;
using ThreeDML.Db;

namespace ThreeDML.Tests
{
    /// <summary>
    /// SpatiaLite layers written with SQL through the store's driver: two parcels in UTM 33N.
    /// </summary>
    internal static class ClassificationData
    {
        public static string WriteParcels(string folder, string name = "parcels.sqlite")
        {
            return WriteSpatiaLite(Path.Combine(folder, name),
                "CREATE TABLE parcels (id INTEGER PRIMARY KEY, owner TEXT, floors INTEGER, height REAL)",
                "SELECT AddGeometryColumn('parcels', 'geom', 32633, 'POLYGON', 'XY')",
                // The first parcel covers the first tile's western leaf; the second lies apart.
                "INSERT INTO parcels (owner, floors, height, geom) VALUES ('city', 3, 12.5, GeomFromText('POLYGON((500000 5760030, 500050 5760030, 500050 5760070, 500000 5760070, 500000 5760030))', 32633))",
                "INSERT INTO parcels (owner, floors, height, geom) VALUES ('port', 1, 4, GeomFromText('POLYGON((501000 5761000, 501100 5761000, 501100 5761010, 501000 5761010, 501000 5761000))', 32633))");
        }

        /// <summary>
        /// A new SpatiaLite file made by the statements.
        /// </summary>
        public static string WriteSpatiaLite(string path, params string[] statements)
        {
            DbDriver.SQLite(path).Execute(session =>
            {
                session.Command("SELECT InitSpatialMetaData(1)").ExecuteNonQuery();
                foreach (var sql in statements)
                {
                    session.Command(sql).ExecuteNonQuery();
                }
            });
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            return path;
        }
    }
}
