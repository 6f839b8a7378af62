/*
 * Builds database drivers for SQLite, MsSql, PostgreSQL, Oracle and SFS sources, and runs caller
 * code against them. Each driver pairs an adapter with a connection string and a read-only flag.
 * Callers get a driver from one of the static factories, then pass a delegate to an Execute
 * method. That method opens a fresh connection through the adapter, wraps it in a DbSession, and
 * disposes the connection once the delegate finishes. The schema version is read lazily through
 * the same Execute path and cached on the instance.
 */
using log4net;
using System;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ThreeDML.Db
{
    [System.Diagnostics.DebuggerDisplay("{Adapter}")]
    public class DbDriver
    {
        /// <summary>
        /// Backed by the static _Timeout, so a value set through any driver is seen by every
        /// DbDriver in the process; it starts at 60 minutes.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                return _Timeout;
            }
            set
            {
                _Timeout = value;
            }
        }

        public string ConnectionString { get; private set; }
        public DbAdapter Adapter { get; private set; }
        public bool ReadOnly { get; private set; }
        public bool UnlockDB { get; private set; }

        /// <summary>
        /// Private so instances come only from the static factories, which fill the privately
        /// settable properties.
        /// </summary>
        private DbDriver()
        {
        }

        /// <summary>
        /// Builds the connection string in this order: Mode=ReadOnly (only when readOnly), the
        /// Windows-only options, the quoted DataSource, then Pooling with Max Pool Size. The
        /// pooling keys are written only when MaxPoolSize has a value.
        /// </summary>
        public static DbDriver SQLite(string filename, bool readOnly = false, bool unlockDB = false, int? MaxPoolSize = default)
        {
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            string addOptions = "";
            if (isWindows)
            {
                string UncTemplate = string.Empty;
                var IsAlreadyExtendedPath = false;

                if (filename.StartsWith("\\\\"))
                {
                    UncTemplate = "UNC\\";
                }
                if (filename.Contains("\\\\?\\"))
                {
                    IsAlreadyExtendedPath = true;
                }
                // C:\data\a.db becomes \\?\C:\data\a.db, while \\srv\share\a.db loses its leading
                // slashes and becomes \\?\UNC\srv\share\a.db; a name already containing \\?\ is
                // left unchanged.
                if (!IsAlreadyExtendedPath)
                {
                    filename = @"\\?\" + UncTemplate + filename.TrimStart('\\', '/', '?');
                }
                // Both options are added only on Windows; unlockDB picks the -none variant of the
                // long-path VFS name.
                addOptions = "ToFullPath=0;VfsName=" + (unlockDB ? "win32-longpath-none" : "win32-longpath") + ";";
            }
            return new DbDriver
            {
                Adapter = new DbAdapterSqlite(),
                ReadOnly = readOnly,
                UnlockDB = unlockDB,
                ConnectionString = $"{(readOnly ? "Mode=ReadOnly;" : "")}{addOptions}DataSource=\"{filename}\";{(MaxPoolSize.HasValue ? $"Pooling=True;Max Pool Size={MaxPoolSize};" : string.Empty)}",
            };
        }

        public static DbDriver MsSql(string connectionString, bool readOnly = false)
        {
            return new DbDriver
            {
                Adapter = new DbAdapterMsSql(),
                ReadOnly = readOnly,
                ConnectionString = connectionString,
            };
        }

        public static DbDriver PostgreSQL(string connectionString, bool readOnly = false)
        {
            return new DbDriver
            {
                Adapter = new DbAdapterPostrgeSql(),
                ReadOnly = readOnly,
                ConnectionString = connectionString,
            };
        }

        public static DbDriver Oracle(string connectionString, bool readOnly = false)
        {
            return new DbDriver
            {
                Adapter = new DbAdapterOracle(),
                ReadOnly = readOnly,
                ConnectionString = connectionString,
            };
        }

        /// <summary>
        /// Appends the layer as a query parameter: a url with no ? gets ?layer=roads, and one that
        /// already has a query gets &amp;layer=roads.
        /// </summary>
        public static DbDriver SFS(string url, string layerName, bool readOnly = false)
        {
            var questionMarkOrAmpersand = url.Contains("?") ? "&" : "?";
            return new DbDriver
            {
                Adapter = new DbAdapterSFS(),
                ReadOnly = readOnly,
                ConnectionString = $"{url}{questionMarkOrAmpersand}layer={layerName}",
            };
        }

        public static DbDriver SFS(string fullUrl, bool readOnly = false)
        {
            return new DbDriver
            {
                Adapter = new DbAdapterSFS(),
                ReadOnly = readOnly,
                ConnectionString = fullUrl,
            };
        }

        /// <summary>
        /// Each call opens its own connection with no transaction and disposes it when the action
        /// returns or throws, so the session must not outlive the action.
        /// </summary>
        public void Execute(Action<DbSession> action)
        {
            using (DbConnection conn = Adapter.OpenConnection(ConnectionString))
            {
                action(new DbSession(conn, null, Adapter));
            }
        }

        public T Execute<T>(Func<DbSession, T> action)
        {
            using (DbConnection conn = Adapter.OpenConnection(ConnectionString))
            {
                return action(new DbSession(conn, null, Adapter));
            }
        }

        /// <summary>
        /// Same as Execute, but the connection is opened and disposed asynchronously and is kept
        /// open until the returned task completes.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(Func<DbSession, Task<T>> action)
        {
            await using (DbConnection conn = await Adapter.OpenConnectionAsync(ConnectionString))
            {
                return await action(new DbSession(conn, null, Adapter));
            }
        }

        /// <summary>
        /// If the action throws, Commit is never reached and the transaction and connection are
        /// disposed uncommitted.
        /// </summary>
        public void ExecuteInTransaction(Action<DbSession> action)
        {
            using (DbConnection conn = Adapter.OpenConnection(ConnectionString))
            using (DbTransaction tx = conn.BeginTransaction())
            {
                action(new DbSession(conn, tx, Adapter));
                tx.Commit();
            }
        }

        public T ExecuteInTransaction<T>(Func<DbSession, T> action)
        {
            using (DbConnection conn = Adapter.OpenConnection(ConnectionString))
            using (DbTransaction tx = conn.BeginTransaction())
            {
                var result = action(new DbSession(conn, tx, Adapter));
                tx.Commit();
                return result;
            }
        }

        private Version _schemaVersion;
        /// <summary>
        /// Cached after the first successful read; a null result (no version table) is not cached,
        /// so each get queries the database again.
        /// </summary>
        public Version SchemaVersion
        {
            get
            {
                if (_schemaVersion == null)
                {
                    _schemaVersion = GetSchemaVersion();
                }
                return _schemaVersion;
            }
            // Only null is accepted, which clears the cache so the next get rereads the version.
            internal set
            {
                if (value != null)
                {
                    throw new InvalidOperationException("DbVersion can be only reset to null");
                }
                _schemaVersion = null;
            }
        }

        /// <summary>
        /// Runs two queries on one connection. It first checks that the ThreeDML_Version table
        /// exists, returning null if not. It then reads Major and Minor from the first row of the
        /// version query.
        /// </summary>
        private Version GetSchemaVersion() => Execute(session =>
        {
            using (var existQuery = session.Command(Adapter.TableExistsQuery))
            {
                Adapter.AddParameter(existQuery, "ThreeDML_Version", "tableName");
                var exist = Adapter.To<long>(existQuery.ExecuteScalar()) != 0;
                if (!exist) return null;
            }
            using (var query = session.Command(Adapter.SelectSchemaVersion))
            using (var reader = query.ExecuteReader())
            {
                reader.Read();
                // A stored major version above DbAdapter.MinimumRequiredMajorVersion raises
                // NotSupportedException with both numbers in the message.
                if (Adapter.To<Int64>(reader["Major"]) > DbAdapter.MinimumRequiredMajorVersion)
                {
                    throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, Properties.Strings.DbAdapter_VersionNotSupported, reader["Major"], reader["Minor"]));
                }
                return new Version(Adapter.To<int>(reader["Major"]), Adapter.To<int>(reader["Minor"]));
            }
        });

        private static readonly ILog _log = LogManager.GetLogger(typeof(DbDriver));
        internal static ReaderWriterLock _DbLock = new ReaderWriterLock();
        internal static TimeSpan _Timeout = new TimeSpan(0, 60, 0);
    }
}
