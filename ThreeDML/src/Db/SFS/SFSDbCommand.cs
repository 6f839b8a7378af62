/*
 * Adapts the ADO.NET DbCommand shape to SFS requests whose CommandText has the form
 * name;parameter. Readers come from SFSDbCommandClientHandler, which receives the whole command;
 * ExecuteScalar reads through the same path. Only reading is supported: ExecuteNonQuery and Cancel
 * throw NotSupportedException.
 */
using System;
using System.Data.Common;
using System.Linq;

namespace ThreeDML.Db.SFS
{
    class SFSDbCommand : DbCommand
    {
        public SFSDbCommands SFSCommandText
        {
            get
            {
                // The part before the first semicolon is parsed as an SFSDbCommands member
                // ignoring case; an unknown name makes Enum.Parse throw ArgumentException.
                string sfsCommandName = this.CommandText.Split(';').First();
                return (SFSDbCommands)Enum.Parse(typeof(SFSDbCommands), sfsCommandName, ignoreCase: true);
            }
        }

        public string SFSCommandParameter
        {
            get
            {
                var parts = this.CommandText.Split(';');
                // For "name;abc" this returns "abc"; text after a second semicolon is dropped, and
                // a text with no semicolon yields an empty string.
                if (parts.Length > 1)
                {
                    return parts[1];
                }
                return String.Empty;
            }
        }

        public SFSDbConnection SFSConnection { get; set; }

        public SFSDbCommand()
        {
            CommandTimeout = 30;
        }


        public override void Cancel()
        {
            throw new NotSupportedException();
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override System.Data.CommandType CommandType { get; set; }

        protected override DbParameter CreateDbParameter()
        {
            return new SFSDbParameter();
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return SFSConnection;
            }
            set
            {
                // The cast throws for any connection that is not an SFSDbConnection.
                SFSConnection = (SFSDbConnection)value;
            }
        }

        DbParameterCollection _parameters;

        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                // The collection is created on first access and reused afterwards.
                if (_parameters == null) _parameters = new SFSDbParameterCollection();
                return _parameters;
            }
        }

        protected override DbTransaction DbTransaction { get; set; }

        public override bool DesignTimeVisible { get; set; }

        protected override DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            // The requested behavior is not passed on.
            return ExecuteSFSCommand();
        }

        public override object ExecuteScalar()
        {
            DbDataReader reader = ExecuteSFSCommand();

            // Returns the first column of the first row; an empty result throws
            // InvalidOperationException.
            if (reader.Read()) return reader[0];

            throw new InvalidOperationException();
        }

        public override void Prepare()
        {
        }

        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }

        public override int ExecuteNonQuery()
        {
            throw new NotSupportedException();
        }

        private DbDataReader ExecuteSFSCommand()
        {
            SFSDbCommandClientHandler handler = new SFSDbCommandClientHandler(this);
            return handler.GetDataReader();
        }

    }
}
