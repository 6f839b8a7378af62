/*
 * Supplies the Oracle dialect for DbAdapter without a compile-time reference to an Oracle client.
 * The first construction loads ODP.NET by reflection, trying the managed driver before the
 * unmanaged one. It stores the provider factory, the OracleBlob type, its Append method and the
 * command's BindByName property in static members shared by all instances. Commands are switched
 * to bind by name, geometry parameters are wrapped into OracleBlob values, and inserted ids come
 * back through an InputOutput :insertedId parameter filled by RETURNING clauses. Schema scripts
 * put '/' lines between statements and are split into one statement per array element, and a
 * sequence plus a BEFORE INSERT trigger per table stands in for identity columns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ThreeDML.FeatureLayer;
using ThreeDML.Properties;

namespace ThreeDML.Db
{
    internal class DbAdapterOracle:DbAdapter
    {
        /// <summary>
        /// Provider factory from whichever Oracle assembly loaded; a non-null value is what the
        /// constructor takes as initialization already done.
        /// </summary>
        static DbProviderFactory Factory { get; set; }
        private static readonly object InitLock = new object();
        /// <summary>
        /// These reflected members are used by PrepareCommand and AddParameter and stay null until
        /// InitFromReflection has assigned them.
        /// </summary>
        private static PropertyInfo BindByName { get; set; }        
        private static Type OracleBlob { get; set; }
        private static MethodInfo OracleBlobAppend { get; set; }

        private void InitFromReflection()
        {
            try
            {
                // Any exception in this block, including a missing type or Append overload, falls
                // through to the older Oracle.DataAccess assembly.
                var assembly = Assembly.LoadWithPartialName("Oracle.ManagedDataAccess");
                if (assembly == null)
                {
                    throw new Exception(Strings.OracleClientNotFound);
                }
                Factory = (DbProviderFactory)Activator.CreateInstance(assembly.GetType("Oracle.ManagedDataAccess.Client.OracleClientFactory"));
                OracleBlob = assembly.GetType("Oracle.ManagedDataAccess.Types.OracleBlob");
                // Append(byte[], int, int) is looked up by exact signature; AddParameter calls it
                // to copy a whole WKB array into the blob.
                OracleBlobAppend = OracleBlob.GetMethod("Append", new[] { typeof(byte[]), typeof(int), typeof(int) });
                // BindByName is read from the concrete command type, which is known only once the
                // factory exists.
                BindByName = Factory.CreateCommand().GetType().GetProperty("BindByName");
            }
            catch (Exception)
            {
                try
                {
                    var assembly = Assembly.LoadWithPartialName("Oracle.DataAccess");
                    if (assembly == null)
                    {
                        throw new Exception(Strings.OracleClientNotFound);
                    }
                    Factory = (DbProviderFactory)Activator.CreateInstance(assembly.GetType("Oracle.DataAccess.Client.OracleClientFactory"));
                    OracleBlob = assembly.GetType("Oracle.DataAccess.Types.OracleBlob");
                    OracleBlobAppend = OracleBlob.GetMethod("Append", new[] { typeof(byte[]), typeof(int), typeof(int) });
                    BindByName = Factory.CreateCommand().GetType().GetProperty("BindByName");
                }
                catch (Exception err)
                {
                    // Only the second failure surfaces, carrying the OracleClientNotFound message
                    // and that failure as the inner exception.
                    throw new Exception(Strings.OracleClientNotFound, err);
                }
            }
        }

        public DbAdapterOracle()
        {
            // The members are static and filled on the first construction only, under a lock, so
            // no thread sees Factory set before the other members.
            lock (InitLock)
            {
                if (Factory == null)
                {
                    InitFromReflection();
                }
            }

            Type2DbType[typeof(long)] = "int";
            Type2DbType[typeof(int)] = "int";
            Type2DbType[typeof(double)] = "double precision";
            // Strings are capped at NVARCHAR2(2000), and GetFeatureTableAttributes maps NVARCHAR2
            // columns back to this same type name.
            Type2DbType[typeof(string)] = "NVARCHAR2(2000)";
            Type2DbType[typeof(DateTime)] = "DATE";
            Type2DbType[typeof(GeometryType)] = "sdo_geometry";
            // The key is a plain primary key here; new values come from a sequence and trigger, as
            // in CreateSpatialTable.
            Type2DbType[typeof(AutoIncrementKey)] = " int PRIMARY KEY  NOT NULL";
        }


        public override void PrepareCommand(DbCommand command)
        {
            base.PrepareCommand(command);
            // ODP.NET binds parameters by position by default. Binding by name lets parameters be
            // added in any order and lets one name, such as :AuthSrid in CreateSpatialReference,
            // appear twice.
            BindByName.SetValue(command, true, null);
        }


        public override void AddInsertedIdParam(DbCommand cmd)
        {
            // The parameter starts at 0 and is InputOutput so a RETURNING ... INTO :insertedId
            // clause can write the new id back; ExtractInsertedId reads it after execution.
            var p = AddParameter(cmd, 0L, "insertedId");
            p.Direction = ParameterDirection.InputOutput;
        }


        public override DbParameter AddParameter(DbCommand command, object value, string parameterName)
        {
            // Only a non-null value under the geometry column's name is converted; a null geometry
            // passes through unchanged.
            if (parameterName == Feature.GEOMETRY_COLUMN && value != null)
            {
                // The blob is created on the command's connection, so that connection must already
                // be set and open. The value must be a WKB byte array, which SDO_GEOMETRY(blob,
                // srid) in the insert templates then decodes.
                var oracleBlobAsBinary = Activator.CreateInstance(OracleBlob, command.Connection);
                var wkbBytes = value as byte[];
                OracleBlobAppend.Invoke(oracleBlobAsBinary, new object[]{wkbBytes, 0, wkbBytes.Length});
                value = oracleBlobAsBinary;
            }
            return base.AddParameter(command, value, parameterName);
        }


        public override string ParameterPrefix => ":";

        public override long ExtractInsertedId(object res, DbCommand cmd)
        {
            // The statement's own result is ignored; the id comes from the output parameter added
            // by AddInsertedIdParam.
            return To<long>(cmd.Parameters["insertedId"].Value);
        }


        /// <summary>
        /// user_tables stores unquoted names in upper case, hence upper() on the parameter.
        /// </summary>
        public override string TableExistsQuery => "select count(*) from user_tables where table_name = upper(:tableName)";

        public override string[] CreateSchemaQuery
        {
            get
            {
                // Each statement ends at a '/' line; plain statements carry no semicolon, while
                // trigger bodies keep END;. The split turns "A\r\n/\r\nB\r\n/" into "A\r\n",
                // "\r\nB\r\n" and "", which trimming and filtering reduce to "A" and "B". Each
                // trigger uses NVL, so a row gets the next sequence number only when its insert
                // supplies no Id.
                return 
                    @"
CREATE TABLE ThreeDML_Projects(
	Id int PRIMARY KEY  NOT NULL,
	Name NVARCHAR2(150) NOT NULL,
	Prefix  NVARCHAR2(50) NOT NULL,
	MinX double precision NOT NULL,
	MaxX double precision NOT NULL,
	MinY double precision NOT NULL,
	MaxY double precision NOT NULL,
	MinZ double precision NOT NULL,
	MaxZ double precision NOT NULL,
	BestResolution double precision NOT NULL,
	WorstResolution double precision NOT NULL,
	Projection  NVARCHAR2(2000), -- NOT NULL,
	Version int NOT NULL,
	GUID CHAR(36)  NOT NULL,
	Tags  NVARCHAR2(2000), -- NOT NULL,
	Description NVARCHAR2(2000), -- NOT NULL,
    StartMeshIndexId int NOT NULL,
    State int NOT NULL,
    CheckSum NVARCHAR2(2000), -- NOT NULL,
    EngineVersion NVARCHAR2(100) NOT NULL,
    WKTFull NCLOB NULL
)
/

CREATE SEQUENCE ThreeDML_Projects_seq
/

CREATE OR REPLACE TRIGGER ThreeDML_Projects_Insert
BEFORE INSERT ON ThreeDML_Projects 
FOR EACH ROW
BEGIN
  SELECT NVL(:new.id, ThreeDML_Projects_seq.NEXTVAL)
  INTO   :new.id
  FROM   dual;
END;
/
CREATE TABLE ThreeDML_ProjectFeatureLayers(
	Id int PRIMARY KEY NOT NULL,
    ProjectId int NOT NULL References ThreeDML_Projects(Id) on delete cascade,
    Name NVARCHAR2(2000) NOT NULL,
    TableName VARCHAR2(100) NOT NULL,
    Idx int NOT NULL,
    Tolerance double precision NOT NULL,
    PredictableLayerUID VARCHAR2(100) NOT NULL
)
/
CREATE SEQUENCE ThreeDML_PFL_seq
/
CREATE OR REPLACE TRIGGER ThreeDML_PFL_Insert
BEFORE INSERT ON ThreeDML_ProjectFeatureLayers 
FOR EACH ROW
BEGIN
  SELECT NVL(:new.id, ThreeDML_PFL_seq.NEXTVAL)
  INTO   :new.id
  FROM   dual;
END;
/

CREATE TABLE ThreeDML_Version(
    Major int  NOT NULL,
    Minor int  NOT NULL
)
/
Insert into ThreeDML_Version (Major,Minor) values (1,0)
".Split('/').Select(s=> s.Trim(new [] { '\r', '\n' })).Where(s=> !string.IsNullOrEmpty(s)).ToArray();
            }
        }


        public override string[] CreateBlobTables
        {
            get
            {
                // {0} is the shared prefix for the three tables, their sequences, triggers and
                // indexes. The script is split into separate statements in the same way as
                // CreateSchemaQuery.
                return
                    @"CREATE TABLE {0}_Mesh(
	Id int PRIMARY KEY NOT NULL,
    Data BLOB NOT NULL
)
/
CREATE SEQUENCE {0}M_seq
/
CREATE OR REPLACE TRIGGER {0}M_Insert
BEFORE INSERT ON {0}_Mesh 
FOR EACH ROW
BEGIN
  SELECT NVL(:new.id, {0}M_seq.NEXTVAL)
  INTO   :new.id
  FROM   dual;
END;
/
CREATE TABLE {0}_MeshIndex(
	Id Int PRIMARY KEY NOT NULL,
    Data BLOB NOT NULL
)
/
CREATE SEQUENCE {0}MI_seq
/
CREATE OR REPLACE TRIGGER {0}MI_Insert
BEFORE INSERT ON {0}_MeshIndex
FOR EACH ROW
BEGIN
  SELECT NVL(:new.id, {0}MI_seq.NEXTVAL)
  INTO   :new.id
  FROM   dual;
END;
/
CREATE TABLE {0}_Index(
	Id Int PRIMARY KEY NOT NULL,
	TreeId int NOT NULL,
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
    MeshSize int NOT NULL,
    ParentId int NOT NULL,
    MeshId int NOT NULL,
	Source int NOT NULL,
    PredictableLayerUID VARCHAR2(100) , --NOT NULL,
    PredictableItemUID  VARCHAR2(2000) -- NOT NULL
)
/
CREATE SEQUENCE {0}I_seq
/
CREATE OR REPLACE TRIGGER {0}I_Insert
BEFORE INSERT ON {0}_Index
FOR EACH ROW
BEGIN
  SELECT NVL(:new.id, {0}I_seq.NEXTVAL)
  INTO   :new.id
  FROM   dual;
END;
/
create index  {0}_IdxMG on  {0}_Index(Source,CenterX, CenterZ)
/
create index  {0}_IdxPId on  {0}_Index(ParentId)
/
create index  {0}_IdxSC on  {0}_Index(CenterX)
/
create index  {0}_Idx_TId on  {0}_Index(TreeId,CenterX)
/
create index  {0}_Idx_LUID on  {0}_Index(PredictableLayerUID)
/
".Split('/').Select(s=> s.Trim(new [] { '\r', '\n' })).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            }

        }

        /// <summary>
        /// An anonymous PL/SQL block checks user_tables first, so dropping a missing table is not
        /// an error.
        /// </summary>
        public override string DropTableQuery =>
            @"declare
   c int;
begin
   select count(*) into c from user_tables where table_name = upper('{0}');
   if c = 1 then
      execute immediate 'drop table {0}';
   end if;
end;";


        /// <summary>
        /// Deleting a project removes its feature-layer rows through the on delete cascade declared
        /// in the schema.
        /// </summary>
        public override string DeleteProjectQuery => "Delete from ThreeDML_Projects WHERE Id = @Id";

        public override DbConnection OpenConnection(string connectionString)
        {
            var res = Factory.CreateConnection();
            res.ConnectionString = connectionString;
            try
            {
                res.Open();
            }
            catch
            {
                // A connection that fails to open is disposed, and the original exception is then
                // rethrown with its stack intact.
                res.Dispose();
                throw;
            }
            return res;
        }


        public override async Task<DbConnection> OpenConnectionAsync(string connectionString)
        {
            var res = Factory.CreateConnection();
            res.ConnectionString = connectionString;
            try
            {
                await res.OpenAsync();
            }
            catch
            {
                // Same cleanup as OpenConnection, done asynchronously.
                await res.DisposeAsync();
                throw;
            }
            return res;
        }


        /// <summary>
        /// The leading '/' ends the base statement so the ALTER starts a new piece, as in the
        /// scripts above. The geometry metadata row starts with zero X and Y ranges and tolerance
        /// 0.005 under :Srid, and CreateSpatialIndex later replaces those ranges. The trigger fills
        /// FID from {0}_seq only when no FID is given, so InsertSpatialFeatureWithId keeps its
        /// explicit id.
        /// </summary>
        public override string CreateSpatialTable =>
            base.CreateSpatialTable + "" +
            @"/Alter table {0} Add " + Feature.GEOMETRY_COLUMN + " " + Type2DbType[typeof(GeometryType)] + @"
/
insert into user_sdo_geom_metadata (table_name,column_name,diminfo,srid) values 
('{0}','" + Feature.GEOMETRY_COLUMN + @"', sdo_dim_array(sdo_dim_element('X',0,0,0.005),sdo_dim_element('Y',0,0,0.005)), :Srid)
/

CREATE SEQUENCE {0}_seq
/

CREATE OR REPLACE TRIGGER {0}_I
BEFORE INSERT ON {0} 
FOR EACH ROW
BEGIN
  SELECT NVL(:new." + Feature.FID_COLUMN + @", {0}_seq.NEXTVAL)
  INTO   :new." + Feature.FID_COLUMN + @"
  FROM   dual;
END;
/";

        public override string CreateSpatialIndex {
            // The spatial index relies on the metadata row written by CreateSpatialTable. The
            // update then sets X to {1}..{3} and Y to {2}..{4}, which with {1}..{4} as minX, minY,
            // maxX, maxY is the layer box; this is why RequiresBBoxForSpatialIndex is true.
            get{return "CREATE INDEX {0}_idx ON {0} (" + Feature.GEOMETRY_COLUMN + @") INDEXTYPE IS MDSYS.SPATIAL_INDEX;
update  user_sdo_geom_metadata
set diminfo = sdo_dim_array(sdo_dim_element('X',{1},{3},0.005),sdo_dim_element('Y',{2},{4},0.005))
where table_name=upper('{0}')";}
        }

        public override string GetFeaturesWithSpatialQuery => throw new NotSupportedException();

        public override string GetFeatureCountInBBox {
            // Gtype 2003 is a two-dimensional polygon, and elem info (1,1003,3) marks an exterior
            // rectangle given by two corner points. {5} is the SRID, and ANYINTERACT counts
            // features that touch or overlap the rectangle.
            get{return "select count(t." + Feature.FID_COLUMN+ ") from {0} t where SDO_RELATE(t." + Feature.GEOMETRY_COLUMN + @", mdsys.sdo_geometry(2003, {5}, NULL, mdsys.sdo_elem_info_array(1,1003,3), mdsys.sdo_ordinate_array({1}, {4}, {3}, {2})), 'MASK=ANYINTERACT')='TRUE'";}
        }

        public override string InsertSpatialFeature
        {
            get
            {
                // RETURNING writes the new FID into :insertedId, which AddInsertedIdParam must
                // have added before execution.
                return "insert into {0} (" + Feature.GEOMETRY_COLUMN + " {1}) values (SDO_GEOMETRY(@" + Feature.GEOMETRY_COLUMN + ", @Srid) {2})  returning " + Feature.FID_COLUMN + " into :insertedId";
            }
        }

        /// <summary>
        /// The explicit FID is kept because the table's trigger draws from the sequence only when
        /// FID is null.
        /// </summary>
        public override string InsertSpatialFeatureWithId => "insert into {0} (" + Feature.FID_COLUMN + ", " + Feature.GEOMETRY_COLUMN + " {1}) values (@" + Feature.FID_COLUMN + ", SDO_GEOMETRY(@" + Feature.GEOMETRY_COLUMN + ", @Srid) {2})";

        /// <summary>
        /// srid and AUTH_SRID both take :AuthSrid, so the stored SRID equals the authority code
        /// that GetSpatialReferenceId filters on.
        /// </summary>
        public override string CreateSpatialReference => "insert into MDSYS.CS_SRS (srid,cs_name,AUTH_SRID,AUTH_NAME, WKTEXT) values (:AuthSrid, :Description, :AuthSrid, :AuthName, :WKT)";

        public override string GetSpatialReferenceId => "select srid from "+SpatialRefSys_Table+" where (lower(auth_name)=lower(@AuthName) or lower(auth_name)!=lower(@AuthName) or lower(auth_name) is null) and auth_srid = @AuthSrid";

        public override string EscapeDbName(string str)
        {
            return "\"" + str.Replace("\"", string.Empty) + "\"";
        }

        /// <summary>
        /// Appended to an insert, this returns the new id column through the :insertedId parameter
        /// rather than as a scalar result.
        /// </summary>
        public override string GetInsertedId => " returning id into :insertedId";

        /// <summary>
        /// Reads the SRID stored by CreateSpatialTable's metadata insert, matched on the
        /// upper-cased table name.
        /// </summary>
        public override string GetFeatureTableSrid => "SELECT SRID FROM all_sdo_geom_metadata where table_name = upper(:tableName)";

        /// <summary>
        /// The layer table's columns, with the type names of Type2DbType.
        /// </summary>
        public override string GetFeatureTableAttributes => @"select column_name as ""Name"",
                case data_type when 'NUMBER' then 'int' when 'FLOAT' then 'double precision' when 'NVARCHAR2' then 'NVARCHAR2(2000)' else data_type end as ""Type""
                from user_tab_columns where table_name = upper('{0}') and data_type <> 'SDO_GEOMETRY' order by column_id";

        /// <summary>
        /// The geometry type the layer's spatial index records (GeometryCollection unless the index
        /// names one); Unknown before the index exists.
        /// </summary>
        public override string GetFeatureTableGeometryType => @"select case max(m.sdo_layer_gtype) when 'POINT' then 'Point' when 'LINE' then 'LineString'
                when 'POLYGON' then 'Polygon' when 'MULTIPOINT' then 'MultiPoint' when 'MULTILINE' then 'MultiLineString'
                when 'MULTIPOLYGON' then 'MultiPolygon' when 'COLLECTION' then 'GeometryCollection' else 'Unknown' end
                from user_sdo_index_info i join user_sdo_index_metadata m on m.sdo_index_name = i.index_name where i.table_name = upper(:TableName)";

        public override string SpatialRefSys_WKTColumn => "wktext";

        public override string FeatureLayerTablePrefix => "FL";

        public override string MainTablePrefix => "ThreeDML_";

        public override string GeometryColumnsView => "user_sdo_geom_metadata";

        public override string SpatialRefSys_Table => " mdsys.cs_srs";

        public override bool RequiresBBoxForSpatialIndex => true;

        /// <summary>
        /// sdo_aggr_mbr folds all geometries into one bounding rectangle, and getvertices returns
        /// that rectangle's vertices as x, y rows. This differs from the SQL Server query, which
        /// returns the four named MinX..MaxY columns.
        /// </summary>
        public override string GetFeatureLayerBBox =>
            "with sample_data as\r\n\t(select sdo_aggr_mbr(GEOMETRY) as geometry  from {0})\r\nselect t.x, t.y\r\nfrom sample_data, table(sdo_util.getvertices(sample_data.geometry)) t";
    }
}
