using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace ThreeDML.Db.SFS
{
    /// <summary>
    /// A connection to an SFS service: the connection string is the service's URL (with its layer
    /// argument). Opening sends no request; each command is one HTTP GET.
    /// </summary>
    internal class SFSDbConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => ConnectionString;

        public override string ServerVersion => string.Empty;

        public override ConnectionState State => _state;

        public override void Open()
        {
            _state = ConnectionState.Open;
        }

        public override Task OpenAsync(CancellationToken cancellationToken)
        {
            Open();
            return Task.CompletedTask;
        }

        public override void Close()
        {
            _state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SFSDbTransaction();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SFSDbCommand { SFSConnection = this };
        }
    }
}
