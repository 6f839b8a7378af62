/*
 * Holds a connection, optional transaction and adapter, and builds commands bound to them.
 */
using System.Data.Common;
using System.Globalization;

namespace ThreeDML.Db
{
    public class DbSession
    {
        private DbConnection Conn { get; set; }
        private DbTransaction Tx { get; set; }
        private DbAdapter Adapter { get; set; }

        public DbSession(DbConnection conn, DbTransaction tx, DbAdapter adapter)
        {
            Conn = conn;
            Tx = tx;
            Adapter = adapter;
        }

        /// <summary>
        /// Fills commandText's placeholders with args under the invariant culture, so literal
        /// braces must be doubled; Tx is null outside a transaction.
        /// </summary>
        public DbCommand Command(string commandText, params object[] args)
        {
            var cmd = Adapter.Command(Conn, string.Format(CultureInfo.InvariantCulture, commandText, args));
            cmd.Transaction = Tx;
            return cmd;
        }
    }
}
