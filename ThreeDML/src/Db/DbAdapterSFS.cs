/*
 * Gives an SFS store its dialect: the query texts overridden here come from SFSDbCommands members
 * turned into strings on each access, and connections are SFSDbConnection instances opened before
 * they are returned. Members that create or insert data throw NotSupportedException.
 * DropTableQuery and the members not overridden keep the base DbAdapter text.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using ThreeDML.Db.SFS;
using ThreeDML.FeatureLayer;

namespace ThreeDML.Db
{
    internal class DbAdapterSFS : DbAdapter
    {
        /// <summary>
        /// Both long and int map to "integer", and DateTime maps to "date". GeometryType and
        /// AutoIncrementKey get no entry here.
        /// </summary>
        public DbAdapterSFS() : base()
        {

            Type2DbType[typeof(long)] = "integer";
            Type2DbType[typeof(int)] = "integer";
            Type2DbType[typeof(double)] = "double";
            Type2DbType[typeof(string)] = "string";
            Type2DbType[typeof(DateTime)] = "date";
        }

        public override string TableExistsQuery
        {
            // The text is rebuilt from the SFSDbCommands member each time the property is read.
            get { return SFSDbCommands.TableExistsQuery.ToString(); }
        }

        public override string SelectSchemaVersion
        {
            get
            {
                return SFSDbCommands.SelectSchemaVersion.ToString();
            }
        }

        public override string SelectProjectsQuery
        {
            get
            {
                return SFSDbCommands.SelectProjectsQuery.ToString();
            }
        }

        public override string GetMiniTreeCount
        {
            get
            {
                return SFSDbCommands.GetMiniTreeCount.ToString();
            }
        }

        public override string GetIndexCountInBBox
        {
            get
            {
                return SFSDbCommands.GetIndexCountInBBox.ToString();
            }
        }

        public override string GetProjectFeatureLayers
        {
            get
            {
                return SFSDbCommands.GetProjectFeatureLayers.ToString();
            }
        }

        public override string GetFeatureCountInBBox
        {
            get
            {
                // This text, GetFeatureTableAttributes and GetFeaturesWithSpatialQuery end in
                // ";{0}". When a table name is formatted in, it is placed after a semicolon at the
                // end rather than inside the stored text.
                return SFSDbCommands.GetFeatureCountInBBox.ToString()+";{0}";
            }
        }

        public override string GetIndexAndMeshInArea
        {
            get
            {
                // The property is the Area query, but its text comes from the BBox member.
                return SFSDbCommands.GetIndexAndMeshInBBox.ToString();
            }
        }


        public override string GetFeatureTableAttributes
        {
            get
            {
                return SFSDbCommands.GetFeatureTableAttributes.ToString()+";{0}";
            }
        }

        public override string GetFeatureTableSrid
        {
            get
            {
                return SFSDbCommands.GetFeatureTableSrid.ToString();
            }
        }

        public override string GetFeatureTableGeometryType
        {
            get
            {
                return SFSDbCommands.GetFeatureTableGeometryType.ToString();
            }
        }

        public override string GetFeaturesWithSpatialQuery
        {
            get
            {
                return SFSDbCommands.GetFeaturesWithSpatialQuery.ToString()+";{0}";
            }
        }

        /// <summary>
        /// The base DbAdapter text is kept for this query, unlike its neighbours.
        /// </summary>
        public override string GetAllFeatures => base.GetAllFeatures;

        public override string GetMeshSizesInArea
        {
            get { return SFSDbCommands.GetMeshSizesInArea.ToString(); }
        }

        // The SFS store is read-only: it has no queries that write.
        public override string[] CreateSchemaQuery => throw new NotSupportedException();

        public override string[] CreateBlobTables => throw new NotSupportedException();

        public override string CreateSpatialIndex => throw new NotSupportedException();

        public override string CreateSpatialReference => throw new NotSupportedException();

        public override string GetInsertedId => throw new NotSupportedException();

        public override string InsertSpatialFeature => throw new NotSupportedException();

        public override string InsertSpatialFeatureWithId => throw new NotSupportedException();

        /// <summary>
        /// The connection string is set before Open, and the open connection goes to the caller,
        /// who must dispose it.
        /// </summary>
        public override DbConnection OpenConnection(string connectionString)
        {
            DbConnection connection = new SFSDbConnection { ConnectionString = connectionString };
            connection.Open();
            return connection;
        }

        public override async Task<System.Data.Common.DbConnection> OpenConnectionAsync(string connectionString)
        {
            var conn = new SFSDbConnection { ConnectionString = connectionString };
            await conn.OpenAsync();
            return conn;
        }
    }
}
