using System;
using Npgsql;
using ThreeDML.Db;

namespace ThreeDML.Tests
{
    /// <summary>
    /// A new PostgreSQL database with PostGIS, made through the connection that THREEDML_POSTGRES
    /// names (.ci/postgres starts the server), and dropped afterwards.
    /// </summary>
    internal sealed class TempPostgres : IDisposable
    {
        private readonly string _admin = Environment.GetEnvironmentVariable("THREEDML_POSTGRES")
            ?? "Host=/var/run/postgresql;Database=threedml;Username=" + Environment.UserName;
        private readonly string _name = "threedml_" + Guid.NewGuid().ToString("N");

        public string ConnectionString { get; }
        public DbDriver Driver { get; }

        public TempPostgres()
        {
            Admin("CREATE DATABASE " + _name);
            ConnectionString = new NpgsqlConnectionStringBuilder(_admin) { Database = _name, Pooling = false }.ConnectionString;
            Driver = DbDriver.PostgreSQL(ConnectionString);
            // Set up through a connection of its own, so that the store's connections learn the
            // PostGIS types.
            using (var connection = new NpgsqlConnection(ConnectionString + ";Application Name=setup"))
            {
                connection.Open();
                new NpgsqlCommand("CREATE EXTENSION postgis", connection).ExecuteNonQuery();
            }
        }

        private void Admin(string sql)
        {
            using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_admin) { Pooling = false }.ConnectionString);
            connection.Open();
            new NpgsqlCommand(sql, connection).ExecuteNonQuery();
        }

        public void Dispose()
        {
            Admin("DROP DATABASE IF EXISTS " + _name + " WITH (FORCE)");
        }
    }
}
