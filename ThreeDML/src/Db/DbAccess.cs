/*
 * Holds a database driver and exposes that driver's SQL adapter to internal callers.
 */
using System.Data.Common;

namespace ThreeDML.Db
{
    public class DbAccess
    {
        internal DbDriver Driver { get; private set; }
        internal DbAdapter Adapter => Driver.Adapter;

        public DbAccess(DbDriver driver)
        {
            Driver = driver;
        }
    }
}
