/*
 * Supplies the SQLite dialect built on the SpatiaLite extension: a type map, schema and blob-table
 * SQL, feature-table SQL that keeps each geometry beside a bounding-box side table, and prepared
 * connections. The static constructor runs once to make SpatiaLite reachable on the current
 * platform. Each connection is then opened, loads the extension where needed and turns off disk
 * syncing before it is returned. A configuration switch, read on every access, decides whether box
 * queries use SpatiaLite's R*Tree index or the {0}_SpatialIndex side table.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ThreeDML.FeatureLayer;

namespace ThreeDML.Db
{
    internal class DbAdapterSqlite : DbAdapter
    {

        /// <summary>
        /// This binding to the gdal library uses the C calling convention and is called only on
        /// Windows.
        /// </summary>
        [DllImport("gdal", EntryPoint = "spatialite_init", CallingConvention = CallingConvention.Cdecl)]
        private static extern void spatialite_init(int verbose);

        /// <summary>
        /// This runs once, before the type is first used. The resolver answers only e_sqlite3 and
        /// returns IntPtr.Zero for any other name, so those names load the default way.
        /// </summary>
        static DbAdapterSqlite()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                spatialite_init(0);
            }
            else
            {
                // SpatiaLite is linked to the system's SQLite: the provider must use that one too.
                NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly,
                    (name, assembly, path) => name == "e_sqlite3" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
            }
        }

        /// <summary>
        /// Off Windows each connection loads the system's SpatiaLite module.
        /// </summary>
        private static void LoadSpatiaLite(SQLiteConnection connection)
        {
            // The connection must already be open, and EnableExtensions must be called before
            // LoadExtension. Both Open paths call this only after opening.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                connection.EnableExtensions(true);
                connection.LoadExtension("mod_spatialite");
            }
        }

        private ReaderWriterLock _DbLock = DbDriver._DbLock;
        private TimeSpan _Timout = DbDriver._Timeout;

        public DbAdapterSqlite()
        {
            Type2DbType[typeof(long)] = "INTEGER";
            Type2DbType[typeof(int)] = "INTEGER";
            Type2DbType[typeof(double)] = "REAL";
            Type2DbType[typeof(string)] = "TEXT";
            Type2DbType[typeof(DateTime)] = "Date";
            Type2DbType[typeof(GeometryType)] = "Geometry";
            // INTEGER PRIMARY KEY makes the column an alias for the rowid, so last_insert_rowid()
            // returns the new key.
            Type2DbType[typeof(AutoIncrementKey)] = " INTEGER PRIMARY KEY NOT NULL";

        }

        /// <summary>
        /// The = comparison on sqlite_master is case-sensitive, so the name must match exactly as
        /// it was created. The count is 0 or 1.
        /// </summary>
        public override string TableExistsQuery =>
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@tableName;";

        public override string[] CreateSchemaQuery
        {
            get
            {
                // InitSpatialMetaData() needs the extension loaded on this connection. It creates
                // spatial_ref_sys and geometry_columns, which AddGeometryColumn and the srid
                // queries read.
                var schema = @"CREATE TABLE ThreeDML_Projects(
	Id INTEGER PRIMARY KEY NOT NULL,
	Name TEXT NOT NULL,
	Prefix TEXT NOT NULL,
	MinX REAL NOT NULL,
	MaxX REAL  NOT NULL,
	MinY REAL  NOT NULL,
	MaxY REAL  NOT NULL,
	MinZ REAL  NOT NULL,
	MaxZ REAL  NOT NULL,
	BestResolution REAL NOT NULL,
	WorstResolution REAL NOT NULL,
	Projection TEXT NOT NULL,
	Version INTEGER NOT NULL,
	GUID guid NOT NULL,
	Tags TEXT NOT NULL,
	Description TEXT NOT NULL,
    StartMeshIndexId INTEGER NOT NULL,
    State INTEGER NOT NULL,
    CheckSum TEXT NOT NULL,
    EngineVersion TEXT NOT NULL,
    WKTFull TEXT NULL
);
CREATE TABLE ThreeDML_ProjectFeatureLayers(
	Id INTEGER PRIMARY KEY NOT NULL,
    ProjectId INTEGER NOT NULL References ThreeDML_Projects(Id) On Update cascade on delete cascade,
    Name TEXT NOT NULL,
    TableName TEXT NOT NULL,
    Idx INTEGER NOT NULL,
    Tolerance REAL NOT NULL,
    PredictableLayerUID TEXT NOT NULL
);
CREATE TABLE ThreeDML_Version(
    Major INTEGER  NOT NULL,
    Minor INTEGER  NOT NULL
);
Insert into ThreeDML_Version (Major,Minor) values (1,0);

Select InitSpatialMetaData();";
                return new[]{schema};
            }
        }

        public override string[] CreateBlobTables
        {
            get
            {
                // {0} is a table-name prefix. Each Id INTEGER PRIMARY KEY is a rowid alias, so the
                // id is assigned when it is left out.
                return new[]
                {
                    @"CREATE TABLE {0}_Mesh(
	Id INTEGER PRIMARY KEY NOT NULL,
    Data Blob NOT NULL
);
CREATE TABLE {0}_MeshIndex(
	Id INTEGER PRIMARY KEY NOT NULL,
    Data Blob NOT NULL
);
CREATE TABLE {0}_Index(
	Id INTEGER PRIMARY KEY NOT NULL,
	TreeId INTEGER NOT NULL,
    Radius REAL NOT NULL,
    Resolution REAL NOT NULL,
    CenterX REAL NOT NULL,
    CenterY REAL NOT NULL,
    CenterZ REAL NOT NULL,
    RadiusMinX REAL NOT NULL,
    RadiusMaxX REAL NOT NULL,
    RadiusMinY REAL NOT NULL,
    RadiusMaxY REAL NOT NULL,
    RadiusMinZ REAL NOT NULL,
    RadiusMaxZ REAL NOT NULL,
    MinX REAL NOT NULL,
    MaxX REAL NOT NULL,
    MinY REAL NOT NULL,
    MaxY REAL NOT NULL,
    MinZ REAL NOT NULL,
    MaxZ REAL NOT NULL,
    MinRange REAL NOT NULL,
    MeshSize INTEGER NOT NULL,
    ParentId INTEGER NOT NULL,
    MeshId INTEGER NOT NULL,
	Source INTEGER NOT NULL,
    PredictableLayerUID TEXT NOT NULL,
    PredictableItemUID TEXT NOT NULL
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

        public override string DropTableQuery => "Drop Table If Exists {0};";

        public override DbConnection OpenConnection(string connectionString)
        {
            SQLiteConnection connection = new SQLiteConnection(connectionString);
            connection.Open();
            LoadSpatiaLite(connection);
            using (SQLiteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText =@"PRAGMA synchronous = Off;--SELECT load_extension('libspatialite-2.dll')";
                cmd.ExecuteNonQuery();
            }
            return connection;
        }

        public override async Task<DbConnection> OpenConnectionAsync(string connectionString)
        {
            var conn = new SQLiteConnection(connectionString);
            await conn.OpenAsync();
            LoadSpatiaLite(conn);
            var cmd = conn.CreateCommand();
            try
            {
                cmd.CommandText = @"PRAGMA synchronous = Off;--SELECT load_extension('libspatialite-2.dll')";
              await  cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                await cmd.DisposeAsync();
            }
            return conn;
        }


        /// <summary>
        /// This adds a 2-dimension geometry column, then a side table that holds each feature's
        /// box, area and length under its FID. SQLite names ignore case, so {0}_spatialindex is the
        /// same table the queries call {0}_SpatialIndex.
        /// </summary>
        public override string CreateSpatialTable => base.CreateSpatialTable + @";
                SELECT AddGeometryColumn('{0}', '" + Feature.GEOMETRY_COLUMN +@"', @Srid, @GeometryType, 2);
                --SELECT CreateSpatialIndex('{0}', '" + Feature.GEOMETRY_COLUMN +@"');
                CREATE TABLE {0}_spatialindex (" + Feature.FID_COLUMN +@" INTEGER PRIMARY KEY,
                MinX Real,
                MaxX Real, 
                MinY Real,
                MaxY Real,"+Feature.GEOMETRY_AREA+@" Real,"+Feature.GEOMETRY_LEN+@" Real);
                -- no need to add  MinX, MaxY, MinY columns to index. All queries are in form of >/< so only first column will be used anyway
                Create Index {0}_spatialindex_Idx on {0}_spatialindex(MaxX);";

        /// <summary>
        /// SpatiaLite builds the R*Tree table idx_&lt;table&gt;_&lt;column&gt;, whose pkid holds
        /// the feature rowid. The switched queries read this table.
        /// </summary>
        public override string CreateSpatialIndex => "SELECT CreateSpatialIndex('{0}', '" + Feature.GEOMETRY_COLUMN + "');";

        public override string GetFeaturesWithSpatialQuery
        {
            get
            {
                // A box is kept when it overlaps the query box on both axes. For example, a
                // feature spanning X 8 to 12 against MinX 0 and MaxX 10 passes, since 12 >= 0 and
                // 8 <= 10. The R*Tree branch still joins the side table to get area and length.
                if (Configuration3DML.Instance.SQLite_UseRealSpatialIndex)
                    return "select t.*, AsBinary(t." + Feature.GEOMETRY_COLUMN + ") as " + Feature.GEOMETRY_COLUMN + ", q." + Feature.GEOMETRY_AREA + ", q." + Feature.GEOMETRY_LEN + " from {0} t, {0}_SpatialIndex q where t." + Feature.FID_COLUMN + "=q." + Feature.FID_COLUMN + " AND t.ROWID IN (SELECT pkid FROM idx_{0}_"+Feature.GEOMETRY_COLUMN+@" i WHERE i.xmax>=@MinX AND i.xmin<=@MaxX AND i.ymax>=@MinY  AND i.ymin<=@MaxY)";
                else return "select t.*, AsBinary(t." + Feature.GEOMETRY_COLUMN + ") as " + Feature.GEOMETRY_COLUMN + ", i."+Feature.GEOMETRY_AREA+", i."+Feature.GEOMETRY_LEN+" from {0} t, {0}_SpatialIndex i " +
                    "where t." + Feature.FID_COLUMN + "=i." + Feature.FID_COLUMN + " AND i.MaxX>=@MinX AND i.MinX<=@MaxX AND i.MaxY>=@MinY AND i.MinY<=@MaxY";
            }
        }


        public override string GetFeatureCountInBBox 
        { 
            get
            {
                // This uses the same switch and overlap test, but the R*Tree branch has no
                // side-table join.
                if (Configuration3DML.Instance.SQLite_UseRealSpatialIndex)
                    return "select Count(t." + Feature.FID_COLUMN +") from {0} t where ROWID IN (SELECT pkid FROM idx_{0}_" + Feature.GEOMETRY_COLUMN + @" i WHERE i.xmax>=@MinX AND i.xmin<=@MaxX AND i.ymax>=@MinY  AND i.ymin<=@MaxY);";
                else return "select Count(t."+Feature.FID_COLUMN +") from {0} t, {0}_SpatialIndex i " +
                       "where t."+Feature.FID_COLUMN +"=i."+Feature.FID_COLUMN +" AND i.MaxX>=@MinX AND i.MinX<=@MaxX AND i.MaxY>=@MinY  AND i.MinY<=@MaxY";
            }
        }


        /// <summary>
        /// last_insert_rowid() picks up the feature rowid just inserted.
        /// </summary>
        public override string InsertSpatialFeature => "insert into {0} ("+ Feature.GEOMETRY_COLUMN +@" {1} ) values (GeomFromWKB(@"+ Feature.GEOMETRY_COLUMN +", @Srid) {2} );"
                                                    + "insert into {0}_SpatialIndex (" + Feature.FID_COLUMN + ",MinX, MinY, MaxX, MaxY," + Feature.GEOMETRY_AREA + ", " + Feature.GEOMETRY_LEN + ") "
                                                    + "values (last_insert_rowid(), @MinX,@MinY, @MaxX, @MaxY, @GeomArea, @GeomLen)" + GetInsertedId;

        /// <summary>
        /// Both rows take the caller's FID, so the side-table row lines up with the feature without
        /// reading last_insert_rowid().
        /// </summary>
        public override string InsertSpatialFeatureWithId => "insert into {0} (" + Feature.FID_COLUMN + ", "+ Feature.GEOMETRY_COLUMN +@" {1} ) values (@" + Feature.FID_COLUMN + ", GeomFromWKB(@" + Feature.GEOMETRY_COLUMN + @", @Srid) {2});"
                                                             + "insert into {0}_SpatialIndex (" + Feature.FID_COLUMN + ", MinX, MinY, MaxX, MaxY, "+ Feature.GEOMETRY_AREA +", "+ Feature.GEOMETRY_LEN +") "
                                                             + "values (@" + Feature.FID_COLUMN + ", @MinX,@MinY, @MaxX, @MaxY, @GeomArea, @GeomLen)";

        /// <summary>
        /// srid is left out, so SpatiaLite assigns it as the table's integer key. The appended
        /// GetInsertedId then returns that value.
        /// </summary>
        public override string CreateSpatialReference => "insert into spatial_ref_sys (auth_name, auth_srid, ref_sys_name, proj4text, srtext) values(@AuthName,@AuthSrid, @Description,@Proj4, @WKT)" + GetInsertedId;

        public override string EscapeDbName(string str)
        {
            return "\"" + str.Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// The value is per connection. In InsertSpatialFeature it runs after the side-table
        /// insert, whose INTEGER PRIMARY KEY FID was set to the feature's rowid, so it returns the
        /// feature id.
        /// </summary>
        public override string GetInsertedId => ";SELECT last_insert_rowid();";

        /// <summary>
        /// table_info returns one row per column, with cid, name, type, notnull, dflt_value and pk.
        /// </summary>
        public override string GetFeatureTableAttributes => "Pragma table_info({0});";

        /// <summary>
        /// The parameter is lowered, so only rows whose f_table_name is stored in lower case match.
        /// </summary>
        public override string GetFeatureTableSrid => "SELECT srid FROM geometry_columns where f_table_name = lower(@TableName);";

        /// <summary>
        /// SpatiaLite adds 1000, 2000 or 3000 to a type code for Z, M and ZM, so % 1000 leaves the
        /// 2D code. For example, 3003 gives 3, returned as text.
        /// </summary>
        public override string GetFeatureTableGeometryType => "SELECT CAST(geometry_type % 1000 AS TEXT) FROM geometry_columns where f_table_name = lower(@TableName);";

        public override string SpatialRefSys_WKTColumn => "srtext";
    }
}
