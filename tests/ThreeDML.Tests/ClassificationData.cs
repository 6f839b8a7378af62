using System.IO;
using ThreeDML.Db;

namespace ThreeDML.Tests
{
    /// <summary>
    /// A SpatiaLite layer of two parcels in UTM 33N, written with SQL through the store's driver.
    /// </summary>
    internal static class ClassificationData
    {
        public static string WriteParcels(string folder, string name = "parcels.sqlite")
        {
            var path = Path.Combine(folder, name);
            DbDriver.SQLite(path).Execute(session =>
            {
                foreach (var sql in new[]
                {
                    "SELECT InitSpatialMetaData(1)",
                    "CREATE TABLE parcels (id INTEGER PRIMARY KEY, owner TEXT, floors INTEGER, height REAL)",
                    "SELECT AddGeometryColumn('parcels', 'geom', 32633, 'POLYGON', 'XY')",
                    // The first parcel covers the first tile's western leaf; the second lies apart.
                    "INSERT INTO parcels (owner, floors, height, geom) VALUES ('city', 3, 12.5, GeomFromText('POLYGON((500000 5760030, 500050 5760030, 500050 5760070, 500000 5760070, 500000 5760030))', 32633))",
                    "INSERT INTO parcels (owner, floors, height, geom) VALUES ('port', 1, 4, GeomFromText('POLYGON((501000 5761000, 501100 5761000, 501100 5761010, 501000 5761010, 501000 5761000))', 32633))",
                })
                {
                    session.Command(sql).ExecuteNonQuery();
                }
            });
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            return path;
        }
    }
}
