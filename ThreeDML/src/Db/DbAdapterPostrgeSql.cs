/*
 * Supplies the PostgreSQL and PostGIS dialect for DbAdapter: a CLR-to-column type map, SQL for the
 * project, blob and feature tables, and open Npgsql connections. Most members are SQL strings with
 * placeholders such as {0} for a table name or prefix, and some extend the base text by appending
 * to it or substituting parameters. Many lookups compare names through lower() because PostgreSQL
 * stores unquoted identifiers in lower case, so a table created as MyLayer is listed as mylayer.
 * Feature inserts write the feature row and a bounding-box row in {0}_SpatialIndex under the same
 * FID.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using ThreeDML.FeatureLayer;
using Npgsql;

namespace ThreeDML.Db 
{
    internal class DbAdapterPostrgeSql : DbAdapter
    {
        public DbAdapterPostrgeSql()
        {
            // long maps to 64-bit "bigint" and int to 32-bit "integer".
            Type2DbType[typeof(long)] = "bigint";
            Type2DbType[typeof(int)] = "integer";
            Type2DbType[typeof(double)] = "double precision";
            Type2DbType[typeof(string)] = "varchar";
            Type2DbType[typeof(DateTime)] = "timestamp";
            Type2DbType[typeof(GeometryType)] = "geometry";
            // The value is a whole column clause that carries its own key constraints, not a bare
            // type name, and it begins with a space.
            Type2DbType[typeof(AutoIncrementKey)] = " Serial PRIMARY KEY NOT NULL";

        }

        /// <summary>
        /// The count is 0 or 1 for the public schema; lower() is needed because a table created as
        /// ThreeDML_Projects is listed as threedml_projects.
        /// </summary>
        public override string TableExistsQuery
        {
            get { return
                "SELECT Count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'public' AND  TABLE_NAME = lower(@tableName)";
            }
        }

        public override string[] CreateSchemaQuery
        {
            get
            {
                // One multi-statement string: the feature-layer rows follow their project on
                // update and delete through the cascading key, and the version table is seeded
                // with 1.0.
                var schema = @"CREATE TABLE ThreeDML_Projects(
	Id Serial PRIMARY KEY  NOT NULL,
	Name varchar(150) NOT NULL,
	Prefix  varchar(50) NOT NULL,
	MinX double precision NOT NULL,
	MaxX double precision NOT NULL,
	MinY double precision NOT NULL,
	MaxY double precision NOT NULL,
	MinZ double precision NOT NULL,
	MaxZ double precision NOT NULL,
	BestResolution double precision NOT NULL,
	WorstResolution double precision NOT NULL,
	Projection  varchar NOT NULL,
	Version INTEGER NOT NULL,
	GUID uuid NOT NULL,
	Tags  varchar NOT NULL,
	Description varchar NOT NULL,
    StartMeshIndexId INTEGER NOT NULL,
    State INTEGER NOT NULL,
    CheckSum varchar NOT NULL,
    EngineVersion varchar(100) NOT NULL,
    WKTFull varchar NULL
);
CREATE TABLE ThreeDML_ProjectFeatureLayers(
	Id Serial PRIMARY KEY NOT NULL,
    ProjectId INTEGER NOT NULL References ThreeDML_Projects(Id) On Update cascade on delete cascade,
    Name varchar NOT NULL,
    TableName varchar(100) NOT NULL,
    Idx INTEGER NOT NULL,
    Tolerance double precision NOT NULL,
    PredictableLayerUID varchar(100) NOT NULL
);
CREATE TABLE ThreeDML_Version(
    Major INTEGER  NOT NULL,
    Minor INTEGER  NOT NULL
);
Insert into ThreeDML_Version (Major,Minor) values (1,0);";
                return new[]{schema};
            }
        }

        public override string[] CreateBlobTables
        {
            get
            {
                // With prefix p this batch creates p_Mesh, p_MeshIndex and p_Index together with
                // the indexes on p_Index.
                return
                    new[]
                        {
                            @"CREATE TABLE {0}_Mesh(
	Id Serial PRIMARY KEY NOT NULL,
    Data bytea NOT NULL
);
CREATE TABLE {0}_MeshIndex(
	Id Serial PRIMARY KEY NOT NULL,
    Data bytea NOT NULL
);
CREATE TABLE {0}_Index(
	Id Serial PRIMARY KEY NOT NULL,
	TreeId INTEGER NOT NULL,
    Radius double precision NOT NULL,
    Resolution double precision NOT NULL,
    CenterX double precision NOT NULL,
    CenterY double precision NOT NULL,
    CenterZ double precision NOT NULL,
    RadiusMinX double precision NOT NULL,
    RadiusMaxX double precision NOT NULL,
    RadiusMinY double precision NOT NULL,
    RadiusMaxY double precision NOT NULL,
    RadiusMinZ double precision NOT NULL,
    RadiusMaxZ double precision NOT NULL,
    MinX double precision NOT NULL,
    MaxX double precision NOT NULL,
    MinY double precision NOT NULL,
    MaxY double precision NOT NULL,
    MinZ double precision NOT NULL,
    MaxZ double precision NOT NULL,
    MinRange double precision NOT NULL,
    MeshSize INTEGER NOT NULL,
    ParentId INTEGER NOT NULL,
    MeshId INTEGER NOT NULL,
	Source INTEGER NOT NULL,
    PredictableLayerUID varchar(100) NOT NULL,
    PredictableItemUID  varchar NOT NULL
);
create index  {0}_Index_MergeGenerated on  {0}_Index(Source,CenterX, CenterZ);
create index  {0}_Index_ParentId on  {0}_Index(ParentId);
-- do not add CenterZ to SpatialCenter index. Since all the queries are using between operator it won't be used anyway
create index  {0}_Index_SpatialCenter on  {0}_Index(CenterX);
create index  {0}_Index_TreeIdSpatialCenter on  {0}_Index(TreeId,CenterX);
create index  {0}_Index_PredictableLayerUID on  {0}_Index(PredictableLayerUID);
"
                        };
            }
        }

        // The project's GUID is bound as text; the column is uuid.
        public override string InstertProjectQuery => base.InstertProjectQuery.Replace("@GUID", "CAST(@GUID AS uuid)");

        public override string UpdateProjectQuery => base.UpdateProjectQuery.Replace("@GUID", "CAST(@GUID AS uuid)");

        public override string DropTableQuery
        {
            get { return "Drop Table If Exists {0};"; }
        }



        /// <summary>
        /// The connection is returned open and is not disposed here, so the caller owns it.
        /// </summary>
        public override DbConnection OpenConnection(string connectionString)
        {
            DbConnection connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        public override async Task<System.Data.Common.DbConnection> OpenConnectionAsync(string connectionString)
        {
            var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();
            return conn;
        }

        /// <summary>
        /// AddGeometryColumn gets lowered names to match how the unquoted table was stored, an
        /// integer SRID, an upper-case type name and 2 dimensions; the side table then holds each
        /// feature's box under its FID.
        /// </summary>
        public override string CreateSpatialTable => base.CreateSpatialTable +@";
                SELECT AddGeometryColumn(lower('{0}'), lower('" + Feature.GEOMETRY_COLUMN +@"'), CAST(@Srid AS integer), upper(@GeometryType), 2);
                CREATE TABLE {0}_SpatialIndex (" + Feature.FID_COLUMN +@" serial PRIMARY KEY,
                MinX double precision,
                MaxX double precision, 
                MinY double precision,
                MaxY double precision);
                -- no need to add  MinX, MaxY, MinY columns to index. All queries are in form of >/< so only first column will be used anyway
                Create Index {0}_SpatialIndex_Idx on {0}_SpatialIndex(MaxX);";

        public override string CreateSpatialIndex =>
            "CREATE INDEX {0}_sidx ON {0} USING GIST ( "+ Feature.GEOMETRY_COLUMN +");\r\n--VACUUM ANALYZE {0}( " + Feature.GEOMETRY_COLUMN +");";

        /// <summary>
        /// Bounding-box queries on this backend use the GIST index on the geometry, as
        /// GetFeatureCountInBBox does.
        /// </summary>
        public override string GetFeaturesWithSpatialQuery =>
            "select t.*, ST_AsBinary(t." + Feature.GEOMETRY_COLUMN + ") as " + Feature.GEOMETRY_COLUMN + " from {0} t where t." + Feature.GEOMETRY_COLUMN +
            " && ST_MakeEnvelope(@MinX, @MinY, @MaxX, @MaxY, (select srid from geometry_columns where f_table_name = lower('{0}')))";

        /// <summary>
        /// The WKB copy is aliased to the geometry column's own name, so each row has that name
        /// twice: the native column from * and then the WKB one.
        /// </summary>
        public override string GetAllFeatures => "select *, ST_AsBinary(" + Feature.GEOMETRY_COLUMN + ") as " + Feature.GEOMETRY_COLUMN + " from {0}";

        /// <summary>
        /// Box and SRID are formatted into the text, not bound: {1} to {4} are min X, min Y, max X
        /// and max Y, and {5} is the SRID, so 0, 0, 10, 5 give 'BOX(0 0,10 5)'.
        /// </summary>
        public override string GetFeatureCountInBBox =>
            "select Count(t."+Feature.FID_COLUMN +") from {0} t where t."+Feature.GEOMETRY_COLUMN +" && ST_SetSRID('BOX({1} {2},{3} {4})'::box2d,{5})";


        /// <summary>
        /// The box row uses lastval(), the id the feature insert just drew. Because it supplies its
        /// FID explicitly and draws no new value, the trailing select lastval() still returns the
        /// feature id. {1} and {2} follow other items with no comma, so when they are non-empty
        /// each must begin with one.
        /// </summary>
        public override string InsertSpatialFeature => "insert into {0} (" +Feature.GEOMETRY_COLUMN +@" {1}) values (ST_GeomFromWKB(@"+ Feature.GEOMETRY_COLUMN +@", CAST(@Srid AS integer)) {2});" 
                                                    + "insert into {0}_SpatialIndex ("+Feature.FID_COLUMN+",MinX, MinY, MaxX, MaxY) "
                                                    + "values (lastval(), @MinX,@MinY, @MaxX, @MaxY)" + GetInsertedId;

        /// <summary>
        /// Both rows take the caller's FID. Explicit ids leave the serial sequence where it was,
        /// and ResetFeatureTableSequence moves it to the table's maximum.
        /// </summary>
        public override string InsertSpatialFeatureWithId => "insert into {0} ("+ Feature.FID_COLUMN +@", " + Feature.GEOMETRY_COLUMN+" {1}) values (@"+ Feature.FID_COLUMN+", ST_GeomFromWKB(@" + Feature.GEOMETRY_COLUMN +@", CAST(@Srid AS integer)) {2});"
                                                             + "insert into {0}_SpatialIndex ("+ Feature.FID_COLUMN +@", MinX, MinY, MaxX, MaxY) "
                                                             + "values (@" + Feature.FID_COLUMN + @", @MinX,@MinY, @MaxX, @MaxY)";

        /// <summary>
        /// The srid is set to the authority code rather than drawn from a sequence, and returning
        /// srid hands it back as the result.
        /// </summary>
        public override string CreateSpatialReference => "insert into spatial_ref_sys (srid, auth_name, auth_srid, proj4text, srtext) values(@AuthSrid, @AuthName,@AuthSrid,@Proj4, @WKT) returning srid;";

        /// <summary>
        /// Every double quote is removed before wrapping, so my"tab becomes "mytab"; quoted names
        /// keep their case in PostgreSQL.
        /// </summary>
        public override string EscapeDbName(string str)
        {
            return "\"" + str.Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// lastval() is per session, and the leading semicolon lets it be appended to another
        /// statement.
        /// </summary>
        public override string GetInsertedId => @";select lastval();";

        // db name must be kept lower case due to the query
        public override string GetFeatureTableSrid => "select srid from geometry_columns where f_table_name = lower(@TableName)";

        /// <summary>
        /// The layer table's columns, with the type names of Type2DbType.
        /// </summary>
        public override string GetFeatureTableAttributes => @"select column_name as ""Name"",
                case data_type when 'character varying' then 'varchar' when 'timestamp without time zone' then 'timestamp' when 'USER-DEFINED' then udt_name else data_type end as ""Type""
                from information_schema.columns where table_schema = 'public' and table_name = lower('{0}') order by ordinal_position";

        public override string GetFeatureTableGeometryType => "select type from geometry_columns where f_table_name = lower(@TableName)";



        public override string SpatialRefSys_WKTColumn => "srtext";

        /// <summary>
        /// Each statement sets a blob table's sequence to its largest id, so the next generated id
        /// follows it: a max of 42 gives 43.
        /// </summary>
        public override string[] ResetBlobTablesSequences =>
        [
            "SELECT pg_catalog.setval(pg_get_serial_sequence('{0}_Index', 'id'), (SELECT MAX(id) FROM {0}_Index));",
            "SELECT pg_catalog.setval(pg_get_serial_sequence('{0}_Mesh', 'id'), (SELECT MAX(id) FROM {0}_Mesh));"
        ,"SELECT pg_catalog.setval(pg_get_serial_sequence('{0}_MeshIndex', 'id'), (SELECT MAX(id) FROM {0}_MeshIndex));"
    ];

        /// <summary>
        /// The FID name is lowered because the serial column was created unquoted; on an empty
        /// table coalesce sets the sequence to 1.
        /// </summary>
        public override string ResetFeatureTableSequence => "SELECT pg_catalog.setval(pg_get_serial_sequence('{0}', lower('" + Feature.FID_COLUMN + @"')), (SELECT coalesce(MAX(" + Feature.FID_COLUMN + "),1) FROM {0}));";
    }
}
