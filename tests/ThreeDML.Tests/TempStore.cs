using System;
using System.IO;
using ThreeDML.Db;
using UIBase;

namespace ThreeDML.Tests
{
    /// <summary>
    /// A new 3DML SQLite store in a temporary folder, with one project in UTM zone 33N.
    /// </summary>
    internal sealed class TempStore : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so parallel tests never share a store file.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("threedml").FullName;
        public string Path => System.IO.Path.Combine(Folder, "store.elmerio");
        public DbDriver Driver { get; }
        public Project3DMLRepository Repository { get; }
        /// <summary>
        /// EPSG 32633 is WGS 84 / UTM zone 33N, the code the tests read back from stored projects.
        /// </summary>
        public Projection Projection { get; } = new Projection(32633);

        public TempStore()
        {
            Driver = DbDriver.SQLite(Path);
            Repository = new Project3DMLRepository(Driver);
        }

        public Project3DML CreateProject(string name = "city")
        {
            return Repository.CreateOrUpdate(new Project3DML { Name = name, Projection = Projection, WKTFull = Projection.GetFullWKT() });
        }

        public bool TableExists(string name)
        {
            return Driver.Execute(session =>
            {
                // Both sides are lower-cased, so the check ignores the case in which the table was
                // created.
                using var command = session.Command("select count(*) from sqlite_master where type='table' and lower(name)=lower(@name)");
                Driver.Adapter.AddParameter(command, name, "name");
                return Convert.ToInt64(command.ExecuteScalar()) == 1;
            });
        }

        public void Dispose()
        {
            // Pooled connections keep the file open. Clearing the pools first lets the folder be
            // deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
