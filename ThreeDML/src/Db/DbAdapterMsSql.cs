/*
 * Supplies the SQL Server dialect for the shared DbAdapter. The constructor fills a map from .NET
 * types to column types. The class also holds fixed schema scripts for the project, feature-layer
 * and version tables, the per-prefix mesh and index tables, and templates for spatial tables,
 * inserts, counts and metadata lookups. The templates carry string.Format placeholders such as {0}
 * for a table name, which callers fill in. Feature tables get a native geometry column plus a
 * {0}_SpatialIndex side table of per-feature bounds, and both insert templates write to the two
 * tables so they share one FID. Connections are opened and must report a server major version of
 * at least 10 before they are returned.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading.Tasks;
using ThreeDML.FeatureLayer;
using ThreeDML.Properties;

namespace ThreeDML.Db
{
    internal class DbAdapterMsSql:DbAdapter
    {
        public DbAdapterMsSql()
        {
            // long maps to the 64-bit "bigint" column type and int to the 32-bit "int".
            Type2DbType[typeof(long)] = "bigint";
            Type2DbType[typeof(int)] = "int";
            // SQL Server float without a precision is the 8-byte type, so doubles keep their full
            // precision.
            Type2DbType[typeof(double)] = "float";
            Type2DbType[typeof(string)] = "nvarchar(Max)";
            // The date column type keeps only the calendar day, so the time of day of a DateTime
            // is not stored.
            Type2DbType[typeof(DateTime)] = "date";
            Type2DbType[typeof(GeometryType)] = "Geometry";
            // AutoIncrementKey maps to a whole column definition, constraints included, not just a
            // type; the server numbers rows from 1 in steps of 1.
            Type2DbType[typeof(AutoIncrementKey)] = " INTEGER PRIMARY KEY  IDENTITY (1, 1) NOT NULL";
        }

        public override string TableExistsQuery => "SELECT Count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND  TABLE_NAME = @tableName";

        public override string[] CreateSchemaQuery
        {
            get
            {
                // One batch creates the three fixed tables and seeds ThreeDML_Version with 1.0.
                // Deleting or renumbering a project cascades to its feature-layer rows.
                const string query = @"CREATE TABLE ThreeDML_Projects(
	Id INTEGER PRIMARY KEY  IDENTITY (1, 1) NOT NULL,
	Name nvarchar(150) NOT NULL,
	Prefix  nvarchar(50) NOT NULL,
	MinX float NOT NULL,
	MaxX float  NOT NULL,
	MinY float  NOT NULL,
	MaxY float  NOT NULL,
	MinZ float  NOT NULL,
	MaxZ float  NOT NULL,
	BestResolution float NOT NULL,
	WorstResolution float NOT NULL,
	Projection  nvarchar(max) NOT NULL,
	Version INTEGER NOT NULL,
	GUID uniqueidentifier NOT NULL,
	Tags  nvarchar(max) NOT NULL,
	Description nvarchar(max) NOT NULL,
    StartMeshIndexId INTEGER NOT NULL,
    State INTEGER NOT NULL,
    CheckSum nvarchar(max) NOT NULL,
    EngineVersion nvarchar(100) NOT NULL,
    WKTFull nvarchar(max) NULL
);
CREATE TABLE ThreeDML_ProjectFeatureLayers(
	Id INTEGER PRIMARY KEY IDENTITY (1, 1) NOT NULL,
    ProjectId INTEGER NOT NULL References ThreeDML_Projects(Id) On Update cascade on delete cascade,
    Name nvarchar(150) NOT NULL,
    TableName nvarchar(100) NOT NULL,
    Idx INTEGER NOT NULL,
    Tolerance float NOT NULL,
    PredictableLayerUID nvarchar(100) NOT NULL
);
CREATE TABLE ThreeDML_Version(
    Major INTEGER  NOT NULL,
    Minor INTEGER  NOT NULL
);
Insert into ThreeDML_Version (Major,Minor) values (1,0);";
                // SQL Server accepts several statements in one command, so the whole script is a
                // single element.
                return new[] {query};
            }
        }

        public override string[] CreateBlobTables {
            get
            {
                // {0} is the shared name prefix. One call creates the mesh, mesh-index and index
                // tables for it, plus the indexes on {0}_Index. MeshId and ParentId are plain
                // integers with no foreign key.
                return new[] { @"CREATE TABLE {0}_Mesh(
	Id INTEGER PRIMARY KEY IDENTITY (1, 1) NOT NULL,
    Data varbinary(max) NOT NULL
);
CREATE TABLE {0}_MeshIndex(
	Id INTEGER PRIMARY KEY IDENTITY (1, 1) NOT NULL,
    Data varbinary(max) NOT NULL
);
CREATE TABLE {0}_Index(
	Id INTEGER PRIMARY KEY IDENTITY (1, 1) NOT NULL,
	TreeId INTEGER NOT NULL,
    Radius float NOT NULL,
    Resolution float NOT NULL,
    CenterX float NOT NULL,
    CenterY float NOT NULL,
    CenterZ float NOT NULL,
    RadiusMinX float NOT NULL,
    RadiusMaxX float NOT NULL,
    RadiusMinY float NOT NULL,
    RadiusMaxY float NOT NULL,
    RadiusMinZ float NOT NULL,
    RadiusMaxZ float NOT NULL,
    MinX float NOT NULL,
    MaxX float NOT NULL,
    MinY float NOT NULL,
    MaxY float NOT NULL,
    MinZ float NOT NULL,
    MaxZ float NOT NULL,
    MinRange float NOT NULL,
    MeshSize INTEGER NOT NULL,
    ParentId INTEGER NOT NULL,
    MeshId INTEGER NOT NULL,
	Source INTEGER NOT NULL,
    PredictableLayerUID nvarchar(100) NOT NULL,
    PredictableItemUID  nvarchar(max) NOT NULL
);
create index  {0}_Index_MergeGenerated on  {0}_Index(Source,CenterX, CenterZ);
create index  {0}_Index_ParentId on  {0}_Index(ParentId);
-- do not add CenterZ to SpatialCenter index. Since all the queries are using between operator it won't be used anyway
create index  {0}_Index_SpatialCenter on  {0}_Index(CenterX);
create index  {0}_Index_TreeIdSpatialCenter on  {0}_Index(TreeId,CenterX);
create index  {0}_Index_PredictableLayerUID on  {0}_Index(PredictableLayerUID);
"};
            }

        }

        /// <summary>
        /// The drop runs only when OBJECT_ID finds a user table ('U') of that name in dbo, so a
        /// missing table is not an error.
        /// </summary>
        public override string DropTableQuery =>
            @"IF OBJECT_ID('dbo.{0}', 'U') IS NOT NULL
                            DROP TABLE dbo.{0};";

        public override DbConnection OpenConnection(string connectionString)
        {
            var res = new SqlConnection(connectionString);
            res.Open();
            using (var cmd = res.CreateCommand())
            {
                // ProductVersion comes back as a dotted string. For example, 10.50.1600.1 parses
                // to Major 10 and passes, while 9.00.5000.00 gives Major 9 and is rejected.
                cmd.CommandText = @"SELECT SERVERPROPERTY('ProductVersion') AS ProductVersion";
                var version =
                    new Version((cmd.ExecuteScalar().ToString()));
                // Major versions below 10 are rejected; the connection, already open at this
                // point, is closed first.
                if (version.Major < 10)
                {
                    res.Dispose();
                    throw new NotSupportedException(Strings.MsSQL_UnsupportedVersion);
                }
            }
            return res;
        }

        public override async Task<DbConnection> OpenConnectionAsync(string connectionString)
        {
            var res = new SqlConnection(connectionString);
            await res.OpenAsync();
            await using (var cmd = res.CreateCommand())
            {
                cmd.CommandText = @"SELECT SERVERPROPERTY('ProductVersion') AS ProductVersion";
                // A null scalar becomes "0.0", which gives Major 0, so an unreadable version is
                // rejected like an old one.
                var version =
                    new Version((await cmd.ExecuteScalarAsync())?.ToString() ?? "0.0");
                if (version.Major < 10)
                {
                    await res.DisposeAsync();
                    throw new NotSupportedException(Strings.MsSQL_UnsupportedVersion);
                }
            }
            return res;
        }


        /// <summary>
        /// Extends the base table script by adding the geometry column. It then creates
        /// {0}_SpatialIndex, keyed by the feature FID as a plain key rather than an identity
        /// column, to hold each feature's bounding rectangle.
        /// </summary>
        public override string CreateSpatialTable =>
            base.CreateSpatialTable + @";
                Alter table {0} Add " + Feature.GEOMETRY_COLUMN + @" Geometry;
                CREATE TABLE {0}_SpatialIndex (" + Feature.FID_COLUMN + @" INTEGER PRIMARY KEY,
                MinX float,
                MaxX float, 
                MinY float,
                MaxY float);
                -- no need to add  MinX, MaxY, MinY columns to index. All queries are in form of >/< so only first column will be used anyway
                Create Index {0}_SpatialIndex_Idx on {0}_SpatialIndex(MaxX);";


        public override string CreateSpatialIndex {
            // Placeholders {1} to {4} fill BOUNDING_BOX, which SQL Server reads as xmin, ymin,
            // xmax, ymax. GEOMETRY_GRID indexes need this box, which matches
            // RequiresBBoxForSpatialIndex being true.
            get{return @"CREATE SPATIAL INDEX [{0}_sidx] ON [dbo].[{0}] 
                (
                    [" + Feature.GEOMETRY_COLUMN + @"]
                )USING  GEOMETRY_GRID 
                WITH (
                BOUNDING_BOX =({1}, {2}, {3}, {4}))";}
        }

        /// <summary>
        /// Reading this property throws NotSupportedException, as do GetNextAvaliableSrid and
        /// CreateSpatialReference below, so none of them may be used with this adapter.
        /// </summary>
        public override string GetFeaturesWithSpatialQuery => throw new NotSupportedException();

        public override string GetFeatureCountInBBox {
            // Builds a closed five-point ring from {1} to {4}. With {1}=minX, {2}=minY, {3}=maxX,
            // {4}=maxY, it runs (minX maxY), (minX minY), (maxX minY), (maxX maxY) and back to the
            // start. {5} is the SRID, and STIntersects counts features that touch or overlap the
            // box.
            get{return "select Count(t." + Feature.FID_COLUMN + @") from {0} t where t." + Feature.GEOMETRY_COLUMN + @".STIntersects(geometry::STGeomFromText('POLYGON(({1} {4},{1} {2},{3} {2},{3} {4},{1} {4} ))',{5})) = 1"; }
        }

        public override string InsertSpatialFeature =>
            "insert into {0} (" + Feature.GEOMETRY_COLUMN + " {1}) values (geometry::STGeomFromWKB(@" + Feature.GEOMETRY_COLUMN + ", @Srid).MakeValid() {2});" +
                      "declare @temp int = SCOPE_IDENTITY();" +
                      "insert into {0}_SpatialIndex (" + Feature.FID_COLUMN + ",MinX, MinY, MaxX, MaxY) values (@temp, @MinX,@MinY, @MaxX, @MaxY);" +
                      "select @temp";

        /// <summary>
        /// IDENTITY_INSERT must be on for the explicit FID to go into the identity column. The side
        /// table's FID is a plain key and needs no such setting.
        /// </summary>
        public override string InsertSpatialFeatureWithId =>
            AllowIdentityInsert("{0}") + 
            "insert into {0} (" + Feature.FID_COLUMN+", " + Feature.GEOMETRY_COLUMN + " {1}) values (@" + Feature.FID_COLUMN + ", geometry::STGeomFromWKB(@" + Feature.GEOMETRY_COLUMN + ", @Srid).MakeValid() {2});" + 
            "insert into {0}_SpatialIndex (" + Feature.FID_COLUMN + ", MinX, MinY, MaxX, MaxY) values (@" + Feature.FID_COLUMN+", @MinX,@MinY, @MaxX, @MaxY)";

        /// <summary>
        /// No lookup table is used: the authority SRID passed in is echoed back and serves as the
        /// SRID itself.
        /// </summary>
        public override string GetSpatialReferenceId => "select @AuthSrid;";

        public override string GetNextAvaliableSrid => throw new NotSupportedException();

        public override string CreateSpatialReference =>throw new NotSupportedException();

        public override string EscapeDbName(string str)
        {
            // Embedded double quotes are removed rather than doubled, so a"b becomes "ab".
            return "\"" + str.Replace("\"", string.Empty) + "\"";
        }

        public override string AllowIdentityInsert(string tableName)
        {
            return string.Format(CultureInfo.InvariantCulture, "SET IDENTITY_INSERT {0} ON;", tableName);
        }

        /// <summary>
        /// The leading semicolon lets this be appended to an insert; SCOPE_IDENTITY returns the
        /// identity produced in the same scope.
        /// </summary>
        public override string GetInsertedId => ";select SCOPE_IDENTITY();";

        /// <summary>
        /// {0} lands inside a quoted literal. Geometry and geography columns are filtered out, so
        /// only attribute columns are listed.
        /// </summary>
        public override string GetFeatureTableAttributes => "select COLUMN_NAME as name,DATA_TYPE as type from INFORMATION_SCHEMA.COLUMNS where TABLE_SCHEMA = 'dbo' and TABLE_NAME = '{0}' and DATA_TYPE <> 'geometry' and DATA_TYPE <> 'geography'";

        /// <summary>
        /// top 1 without ORDER BY reads a single arbitrary row, so the query presumes one SRID for
        /// the whole table; an empty table yields no row.
        /// </summary>
        public override string GetFeatureTableSrid =>
            "SELECT top 1 " + Feature.GEOMETRY_COLUMN + ".STSrid from {0}";

        public override string GetFeatureTableGeometryType =>
            "SELECT top 1 " + Feature.GEOMETRY_COLUMN + ".STGeometryType() from {0}";

        public override bool RequiresBBoxForSpatialIndex => true;

        /// <summary>
        /// STEnvelope gives each geometry's bounding rectangle, whose points 1 and 3 are opposite
        /// corners, and the min and max over all those corners give the layer box. For example,
        /// envelopes (0,0)-(2,1) and (1,-1)-(3,0) yield MinX 0, MinY -1, MaxX 3, MaxY 1.
        /// </summary>
        public override string GetFeatureLayerBBox =>
            "WITH\r\n        ENVELOPE as \r\n        (\r\n        SELECT " + Feature.GEOMETRY_COLUMN + @".STEnvelope() as envelope from {0}
        ),
        CORNERS as 
        (
        SELECT envelope.STPointN(1) as point from ENVELOPE 
        UNION ALL select envelope.STPointN(3) from ENVELOPE
        )

    SELECT
        MIN(point.STX) as MinX,
        MIN(point.STY) as MinY,
        MAX(point.STX) as MaxX,
        MAX(point.STY) as MaxY 
    FROM
        CORNERS;";
    }
}
