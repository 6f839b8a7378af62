/*
 * Supplies the SQL text and command helpers for one database dialect: abstract members are left to
 * each concrete adapter, and virtual members give default SQL for the project, feature layer,
 * mesh, index and mini-tree tables. Most table queries are format templates in which {0} is a
 * table-name prefix that gets the suffixes _Mesh, _Index or _MeshIndex, and {1} is raw text
 * spliced into an IN list. Command rewrites every '@' in a query into ParameterPrefix before the
 * caller binds parameters. Plain inserts append GetInsertedId, and the scalar they return is
 * turned into a long by ExtractInsertedId. The WithId variants prepend AllowIdentityInsert instead
 * and return no id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ThreeDML.Db
{
    public abstract class DbAdapter
    {
        #region Functions to implement by adapter

        public abstract string TableExistsQuery { get; }
        /// <summary>
        /// Open synchronous connection
        /// </summary>
        public abstract DbConnection OpenConnection(string connectionString);

        /// <summary>
        /// Open asynchronous connection
        /// </summary>
        public abstract Task<DbConnection> OpenConnectionAsync(string connectionString);

        public abstract string[] CreateSchemaQuery { get; }

        /// <summary>
        /// Concatenated directly after the VALUES clause of the insert queries with no separator
        /// added, so the adapter's string must supply its own.
        /// </summary>
        public abstract string GetInsertedId { get; }

        public abstract string[] CreateBlobTables { get; }

        public abstract string GetFeaturesWithSpatialQuery { get; }

        public abstract string GetFeatureCountInBBox { get; }

        public abstract string CreateSpatialReference { get; }
        public abstract string CreateSpatialIndex { get; }
        public abstract string GetFeatureTableAttributes { get; }
        public abstract string GetFeatureTableSrid { get; }
        public abstract string GetFeatureTableGeometryType { get; }
        public abstract string InsertSpatialFeature { get; }
        public abstract string InsertSpatialFeatureWithId { get; }

        #endregion

        public virtual string ParameterPrefix => "@";

        #region Query Properties
        /// <summary>
        /// Unlike UpdateProjectQuery, this also writes WKTFull; the trailing GetInsertedId makes
        /// executing it yield the new project Id.
        /// </summary>
        public virtual string InstertProjectQuery => @"INSERT INTO ThreeDML_Projects (Name, Prefix, MinX,MaxX,MinY,MaxY,MinZ,MaxZ, BestResolution, WorstResolution, Projection, Version, GUID, Tags, Description,StartMeshIndexId, State, CheckSum,EngineVersion,WKTFull) values
(@Name, @Prefix, @MinX,@MaxX,@MinY,@MaxY,@MinZ,@MaxZ, @BestResolution, @WorstResolution, @Projection, @Version, @GUID, @Tags, @Description,@StartMeshIndexId, @State, @CheckSum,@EngineVersion,@WKTFull)
" + GetInsertedId;

        /// <summary>
        /// Returns the existing Idx values in ascending order.
        /// </summary>
        public virtual string GetFeatureLayerIndexesQuery => "SELECT Idx FROM ThreeDML_ProjectFeatureLayers WHERE ProjectId = @ProjectId order by Idx";
        public virtual string InsertFeatureLayerQuery => @"INSERT INTO ThreeDML_ProjectFeatureLayers (ProjectId, Name, TableName, Idx, Tolerance, PredictableLayerUID) values
(@ProjectId, @Name, @TableName, @Idx, @Tolerance, @PredictableLayerUID)
" + GetInsertedId;

        /// <summary>
        /// Sets every column the insert writes except WKTFull, matched on Id.
        /// </summary>
        public virtual string UpdateProjectQuery => @"UPDATE ThreeDML_Projects SET
    Name = @Name,
    Prefix = @Prefix,
    MinX = @MinX,
    MaxX = @MaxX,
    MinY = @MinY,
    MaxY = @MaxY,
    MinZ = @MinZ,
    MaxZ = @MaxZ,
    BestResolution = @BestResolution,
    WorstResolution = @WorstResolution,
    Projection = @Projection,
    Version = @Version,
    GUID = @GUID,
    Tags = @Tags,
    Description = @Description,
    StartMeshIndexId = @StartMeshIndexId,
    CheckSum = @CheckSum,
    State = @State,
    EngineVersion = @EngineVersion
WHERE
    Id = @Id
";

        public virtual string SelectProjectsQuery => @"SELECT * FROM ThreeDML_Projects";

        public virtual string SelectProjectQuery => @"SELECT * FROM ThreeDML_Projects WHERE Id = @Id";

        public virtual string UpdateFeatureLayerQuery => @"UPDATE ThreeDML_ProjectFeatureLayers SET
    Name = @Name,
    TableName = @TableName,
    ProjectId = @ProjectId,
    Idx = @Idx,
    Tolerance = @Tolerance,
    PredictableLayerUID = @PredictableLayerUID
WHERE
    Id = @Id
";

        public virtual string DeleteFeatureLayerQuery => @"Delete from ThreeDML_ProjectFeatureLayers WHERE Id = @Id";

        public virtual string DeleteProjectQuery => @"Delete from ThreeDML_Projects WHERE Id = @Id;delete from ThreeDML_ProjectFeatureLayers where ProjectId = @Id";

        public virtual string GetProjectFeatureLayers => @"select * from ThreeDML_ProjectFeatureLayers where ProjectId = @ProjectId order by Idx";

        /// <summary>
        /// {0} receives the table name as text, because a table name cannot be passed as a
        /// parameter.
        /// </summary>
        public virtual string DropTableQuery => @"Drop Table {0}";

        public virtual string GetProjectFeatureLayer => @"select * from ThreeDML_ProjectFeatureLayers where Id = @FeatureLayerId";

        /// <summary>
        /// With {0} = "P", this inserts into P_Mesh and then runs GetInsertedId, so the scalar
        /// result is the new mesh Id.
        /// </summary>
        public virtual string InsertMesh => @"insert into {0}_Mesh (Data) values (@Data)" + GetInsertedId;

        /// <summary>
        /// Used when the Id is already known, so no inserted-id query is appended;
        /// AllowIdentityInsert lets a dialect emit whatever must precede an explicit identity
        /// value, and it is empty by default.
        /// </summary>
        public virtual string InsertMeshWithId => AllowIdentityInsert("{0}_Mesh") + @"insert into {0}_Mesh (Id,Data) values (@Id,@Data)";

        /// <summary>
        /// The column list and the VALUES list are positional and must stay in the same order when
        /// a column is added.
        /// </summary>
        public virtual string InsertIndex => @"insert into {0}_Index (MeshId,Radius,Resolution,CenterX,CenterY,CenterZ,MinX, MaxX, MinY, MaxY, MinZ, MaxZ, RadiusMinX, RadiusMaxX, RadiusMinY, RadiusMaxY, RadiusMinZ, RadiusMaxZ, MinRange, ParentId, TreeId, MeshSize, Source, PredictableLayerUID, PredictableItemUID) values (@MeshId, @Radius,@Resolution,@CenterX, @CenterY, @CenterZ,@MinX, @MaxX, @MinY, @MaxY, @MinZ, @MaxZ, @RadiusMinX, @RadiusMaxX, @RadiusMinY, @RadiusMaxY, @RadiusMinZ, @RadiusMaxZ, @MinRange, @ParentId, @TreeId,@MeshSize, @Source, @PredictableLayerUID, @PredictableItemUID)" + GetInsertedId;

        public virtual string InsertIndexWithId => AllowIdentityInsert("{0}_Index") + @"insert into {0}_Index (Id,MeshId,Radius,Resolution,CenterX,CenterY,CenterZ,MinX, MaxX, MinY, MaxY, MinZ, MaxZ, RadiusMinX, RadiusMaxX, RadiusMinY, RadiusMaxY, RadiusMinZ, RadiusMaxZ, MinRange, ParentId, TreeId, MeshSize, Source, PredictableLayerUID, PredictableItemUID) values (@Id, @MeshId, @Radius,@Resolution,@CenterX, @CenterY, @CenterZ,@MinX, @MaxX, @MinY, @MaxY, @MinZ, @MaxZ, @RadiusMinX, @RadiusMaxX, @RadiusMinY, @RadiusMaxY, @RadiusMinZ, @RadiusMaxZ, @MinRange, @ParentId, @TreeId,@MeshSize, @Source, @PredictableLayerUID, @PredictableItemUID)";

        /// <summary>
        /// Mini-trees are stored in the _MeshIndex table, which GetMeshIndexQuery, GetAllMiniTree
        /// and CleanMiniTrees also use.
        /// </summary>
        public virtual string InsertMiniTree => @"insert into {0}_MeshIndex (Data) values (@Data)" + GetInsertedId;

        public virtual string InsertMiniTreeWithId => AllowIdentityInsert("{0}_MeshIndex") + @"insert into {0}_MeshIndex (Id, Data) values (@Id, @Data)";

        #endregion

        /// <summary>
        /// Crate a new command from a query, replacing @ with the Prepared statement
        /// </summary>
        public virtual DbCommand Command(DbConnection conn, string query)
        {
            var command = conn.CreateCommand();
            command.CommandText = query.Replace("@", ParameterPrefix);
            PrepareCommand(command);
            return command;
        }

        /// <summary>
        /// The value is assigned without conversion, and the parameter is returned so the caller
        /// can adjust it further.
        /// </summary>
        public virtual DbParameter AddParameter(DbCommand command, object value, string parameterName)
        {
            var param = command.CreateParameter();
            param.ParameterName = parameterName;
            param.Value = value;
            command.Parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Returns the name unchanged by default; a dialect can override it to quote identifiers.
        /// </summary>
        public virtual string EscapeDbName(string str)
        {
            return str;
        }
        /// <summary>
        /// Virtual so an adapter can change how its provider's values are converted; by default it
        /// defers to Convert.
        /// </summary>
        public virtual T To<T>(object obj)
        {
            return Convert<T>(obj);
        }

        /// <summary>
        /// DBNull becomes default(T), so a NULL count or sum reads as 0. Any other value goes
        /// through Convert.ChangeType, so an Int32 result of 4 read with To&lt;long&gt; becomes 4L.
        /// </summary>
        public static T Convert<T>(object obj)
        {
            return obj == DBNull.Value ? default : (T)System.Convert.ChangeType(obj, typeof(T));
        }

        /// <summary>
        /// {0} is the table name and {1} the comma-joined column definitions.
        /// </summary>
        public virtual string CreateSpatialTable => "create table {0} ({1});";
        /// <summary>
        /// Uses the dictionary indexer, so a CLR type with no mapping throws KeyNotFoundException.
        /// </summary>
        public virtual string Type2DBType(Type type) => Type2DbType[type];
        /// <summary>
        /// Reverse lookup that ignores case, so "INTEGER" matches "integer". If no entry matches,
        /// First throws; if two types share a name, the first in enumeration order wins.
        /// </summary>
        public virtual Type DBType2Type(string type) => Type2DbType.First(kvp => kvp.Value.Equals(type, StringComparison.OrdinalIgnoreCase)).Key;
        public virtual string GetMeshQuery => @"select Data from {0}_Mesh where id=@id";
        public virtual string GetMeshIndexQuery => @"select Data from {0}_MeshIndex where id=@id";
        /// <summary>
        /// Matches on the node's center point inside an inclusive box, not on box overlap, and only
        /// rows whose ParentID is -1.
        /// </summary>
        public virtual string GetIndexWithoutParent => @"select i.* from {0}_Index i where 
                i.CenterX <= @maxx and 
                i.CenterX >= @minx and 
                i.CenterZ <= @maxz and 
                i.CenterZ >= @minz and
                i.CenterY <= @maxy and 
                i.CenterY >= @miny and
                +i.ParentID = -1;";

        /// <summary>
        /// {1} is inserted as raw SQL, for example "1,2,3", giving "in (1,2,3)"; an empty string
        /// would produce invalid SQL.
        /// </summary>
        public virtual string QueryMeshes => @"select m.* from {0}_Mesh m where m.Id in ({1})";

        public virtual string UpdateParent => @"update {0}_Index set ParentId=@ParentId where  Id in ({1})";

        public virtual string UpdateTreeId => @"update {0}_Index set TreeId=@TreeId where  Id in ({1})";

        /// <summary>
        /// Returns each stored index row's Id with the item UID it was written for, limited to one
        /// layer UID.
        /// </summary>
        public virtual string GetResumeState => @"select Id, PredictableItemUID from {0}_Index where PredictableLayerUID=@PredictableLayerUID";

        /// <summary>
        /// Aliases the FID column as both Id and PredictableItemUID, so a feature table gives the
        /// same two-column shape as GetResumeState.
        /// </summary>
        public virtual string GetResumeStateForFeatureTable => @"select " + Feature.FID_COLUMN + " as Id, " + Feature.FID_COLUMN + " as PredictableItemUID from {0}";

        /// <summary>
        /// Counts rows with Source 2 that already have a parent (ParentId &gt;= 0) and whose center
        /// lies in the inclusive box.
        /// </summary>
        public virtual string CountNodesAlreadyGeneratedByMerge => @"select Count(*) from {0}_Index where ParentId >=0 and Source = 2 and " +
                "@minx <= CenterX and CenterX <=@maxx and " +
                "@minz <= CenterZ and CenterZ <=@maxz and " +
                "@miny <= CenterY and CenterY <=@maxy";

        public virtual string QueryDirectChildren => @"select * from {0}_Index where ParentId in ({1})";

        /// <summary>
        /// Only X and Z are constrained here; Y is not filtered, and TreeId -1 selects rows not
        /// assigned to a mini-tree.
        /// </summary>
        public virtual string GetOrphanIndexes => @"select * from {0}_Index where " +
"@minx <= CenterX and CenterX <=@maxx and " +
"@minz <= CenterZ and CenterZ <=@maxz and " +
"TreeId = -1";
        public virtual string GetIndexCountInBBox => @"select Count(*) from {0}_Index where " +
                "@minx <= CenterX and CenterX <=@maxx and " +
                "@minz <= CenterZ and CenterZ <=@maxz and " +
                "@miny <= CenterY and CenterY <=@maxy";
        /// <summary>
        /// Treats a row as a root when ParentId is -2 or when it is its own parent.
        /// </summary>
        public virtual string GetMiniTreeRootNodes => @"select * from {0}_Index where ParentId = -2 or Id=ParentId";

        /// <summary>
        /// Resets every row's TreeId to -1, which makes them match GetOrphanIndexes and drop out of
        /// GetProjectBBoxTreeDataOnly, and then empties _MeshIndex.
        /// </summary>
        public virtual string CleanMiniTrees => @"update {0}_Index set TreeId = -1;
delete from {0}_MeshIndex;
";

        public virtual string GetMiniTreeGeneratedIds => @"select id from {0}_Index where Source = 4;";

        /// <summary>
        /// The children of the listed ids are repointed to -2 before the Source 4 rows are deleted,
        /// so they do not keep pointing at deleted ids, and -2 makes them roots for
        /// GetMiniTreeRootNodes. {1} takes ids such as those from GetMiniTreeGeneratedIds.
        /// </summary>
        public virtual string CleanMiniTreeGeneratedIds => @"update {0}_Index set parentId=-2
    where parentId in ({1});
    delete from {0}_Index where source = 4;";

        public virtual string GetIndexCount => @"select count(id) from {0}_Index";

        public virtual string GetMiniTreeCount => @"select count(id) from {0}_MeshIndex";

        public virtual string GetFeatureCount => @"select count(" + Feature.FID_COLUMN + ") from {0}";

        /// <summary>
        /// The left outer join keeps index rows that have no mesh, with Data as NULL, and Id &gt;=
        /// 0 excludes negative ids.
        /// </summary>
        public virtual string GetAllIndexAndMesh => @"select i.*, m.Data as Data from {0}_Index i left outer join {0}_Mesh m on i.MeshId = m.Id where i.Id>=0";

        public virtual string GetAllIndex => @"select * from {0}_Index";

        /// <summary>
        /// This is an inclusive box-overlap test on all three axes. A row with MinX 5 and MaxX 10
        /// queried with minx 10 and maxx 20 passes, because 10 &lt;= 10 and 5 &lt;= 20, so touching
        /// boxes count.
        /// </summary>
        public virtual string GetIndexAndMeshInArea => @"select i.*, m.Data as Data from {0}_Index i left outer join {0}_Mesh m on i.MeshId = m.Id where i.Id>=0 and " +
                "@minx <= MaxX and MinX <=@maxx and " +
                "@minz <= MaxZ and MinZ <=@maxz and " +
                "@miny <= MaxY and MinY <=@maxy";
        public virtual string GetIndexInArea => @"select i.* from {0}_Index i where " +
                "@minx <= MaxX and MinX <=@maxx and " +
                "@minz <= MaxZ and MinZ <=@maxz and " +
                "@miny <= MaxY and MinY <=@maxy";

        public virtual string GetIndexAndMeshByIndexId => @"select i.*, m.Data as Data from {0}_Index i left outer join {0}_Mesh m on i.MeshId = m.Id where i.Id = @Id";

        public virtual string GetIndexIdsInArea => @"select Id from {0}_Index where " +
                "@minx <= MaxX and MinX <=@maxx and " +
                "@minz <= MaxZ and MinZ <=@maxz and " +
                "@miny <= MaxY and MinY <=@maxy";

        public virtual string GetAllMiniTree => @"select * from {0}_MeshIndex";

        /// <summary>
        /// Empty by default, so the WithId queries are plain inserts.
        /// </summary>
        public virtual string AllowIdentityInsert(string tableName) => string.Empty;

        /// <summary>
        /// Adds AsBinary of the geometry column under the geometry column's own name, alongside the
        /// raw columns from *.
        /// </summary>
        public virtual string GetAllFeatures => @"select *, AsBinary(" + Feature.GEOMETRY_COLUMN + ") as " + Feature.GEOMETRY_COLUMN + " from {0}";

        public virtual bool RequiresBBoxForSpatialIndex => false;
        /// <summary>
        /// Throws NotSupportedException unless overridden; in the base it pairs with
        /// RequiresBBoxForSpatialIndex returning false.
        /// </summary>
        public virtual string GetFeatureLayerBBox
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Min and Max over no matching rows are NULL, so coalesce returns 0.0 for both on an empty
        /// selection.
        /// </summary>
        public virtual string GetProjectResolutionRange => @"select  coalesce(Min(Resolution),0.0) as Min,  coalesce(Max(Resolution),0.0) as Max  from {0}_Index where TreeId != -1 and MeshId != -1";
        /// <summary>
        /// MeshId &gt; -1 limits the box to rows that have a mesh; the TreeDataOnly variant below
        /// also requires a mini-tree assignment.
        /// </summary>
        public virtual string GetProjectBBox => @"select  
                        coalesce(Min(MinX),0.0) as MinX,
                        coalesce(Max(MaxX),0.0) as MaxX,
                        coalesce(Min(MinY),0.0) as MinY,
                        coalesce(Max(MaxY),0.0) as MaxY,
                        coalesce(Min(MinZ),0.0) as MinZ,
                        coalesce(Max(MaxZ),0.0) as MaxZ
                        from {0}_Index where MeshId > -1";
        public virtual string GetProjectBBoxTreeDataOnly => @"select  
                        coalesce(Min(MinX),0.0) as MinX,
                        coalesce(Max(MaxX),0.0) as MaxX,
                        coalesce(Min(MinY),0.0) as MinY,
                        coalesce(Max(MaxY),0.0) as MaxY,
                        coalesce(Min(MinZ),0.0) as MinZ,
                        coalesce(Max(MaxZ),0.0) as MaxZ
                        from {0}_Index where TreeId > -1 and MeshId > -1";
        public virtual string SpatialRefSys_WKTColumn => string.Empty;
        /// <summary>
        /// Applies lower() to both sides, so the authority name matches regardless of case.
        /// </summary>
        public virtual string GetSpatialReferenceId => @"select srid from " + SpatialRefSys_Table + " where lower(auth_name)=lower(@AuthName) and auth_srid = @AuthSrid";
        /// <summary>
        /// If the existing srids are 10 and 25, this returns 26; on an empty table coalesce gives 0
        /// + 1 = 1.
        /// </summary>
        public virtual string GetNextAvaliableSrid => @"select coalesce(Max(srid),0)+1 from " + SpatialRefSys_Table;

        /// <summary>
        /// Hook called by Command after the text is rewritten; it does nothing by default.
        /// </summary>
        public virtual void PrepareCommand(DbCommand command)
        {
        }

        /// <summary>
        /// Does nothing by default; together with ExtractInsertedId, which also receives the
        /// command, it lets a dialect deliver the new id through the command rather than the scalar
        /// result.
        /// </summary>
        public virtual void AddInsertedIdParam(DbCommand cmd)
        {
        }

        /// <summary>
        /// The default ignores cmd and converts the scalar result, so a DBNull result yields 0.
        /// </summary>
        public virtual long ExtractInsertedId(object res, DbCommand cmd)
        {
            return To<long>(res);
        }

        public virtual string FeatureLayerTablePrefix => "FeatureLayer";
        public virtual string MainTablePrefix => "ThreeDML_Table";

        public virtual string GeometryColumnsView => "geometry_columns";

        public virtual string SpatialRefSys_Table => "spatial_ref_sys";

        /// <summary>
        /// Empty by default, so a caller iterating it has nothing to run.
        /// </summary>
        public virtual string[] ResetBlobTablesSequences => new string[0];

        public virtual string ResetFeatureTableSequence => string.Empty;

        /// <summary>
        /// Not virtual, unlike most queries here, so adapters cannot change this text or
        /// UpdateIndex.
        /// </summary>
        public string UpdateMesh => @"update {0}_Mesh set Data=@Data where Id=@Id";
        /// <summary>
        /// The Source line is an SQL comment, so updates leave Source unchanged.
        /// </summary>
        public string UpdateIndex => @"update {0}_Index
set 
    MeshId = @MeshId,
    Radius = @Radius,
    Resolution = @Resolution,
    CenterX = @CenterX,
    CenterY = @CenterY,
    CenterZ = @CenterZ,
    MinX = @MinX, 
    MaxX = @MaxX, 
    MinY = @MinY, 
    MaxY = @MaxY, 
    MinZ = @MinZ, 
    MaxZ = @MaxZ, 
    RadiusMinX = @RadiusMinX, 
    RadiusMaxX = @RadiusMaxX, 
    RadiusMinY = @RadiusMinY, 
    RadiusMaxY = @RadiusMaxY, 
    RadiusMinZ = @RadiusMinZ, 
    RadiusMaxZ = @RadiusMaxZ, 
    MinRange = @MinRange, 
    ParentId = @ParentId, 
    TreeId = @TreeId, 
    MeshSize = @MeshSize,
    --Source = @Source, 
    PredictableLayerUID = @PredictableLayerUID, 
    PredictableItemUID = @PredictableItemUID
where Id=@Id";

        /// <summary>
        /// SUM over no rows is NULL with no coalesce here, and reading it with To&lt;long&gt; gives
        /// 0.
        /// </summary>
        public virtual string GetAllMeshSizes => "select sum(MeshSize) from {0}_Index";

        public virtual string GetMeshSizesInArea => "select sum(MeshSize) from {0}_Index where " +
"@minx <= MaxX and MinX <=@maxx and " +
"@minz <= MaxZ and MinZ <=@maxz and " +
"@miny <= MaxY and MinY <=@maxy";
        public virtual string SelectSchemaVersion => @"select Major, Minor from ThreeDML_Version";
        public virtual string GetIndexBySource => @"select * from {0}_Index where Source=@source";
        public virtual string GetIndexById => @"select * from {0}_Index where id in ({1})";

        private ReaderWriterLock _DbLock = DbDriver._DbLock;
        private TimeSpan _Timeout = DbDriver._Timeout;
        /// <summary>
        /// The base leaves this empty; derived adapters fill it, and both Type2DBType and
        /// DBType2Type read it.
        /// </summary>
        protected Dictionary<Type, string> Type2DbType = new Dictionary<Type, string>();

        /// <summary>
        /// Protected, so only derived dialect adapters can create instances.
        /// </summary>
        protected DbAdapter()
        {
        }

        internal static readonly long MinimumRequiredMajorVersion = 1;

        public class AutoIncrementKey { }
    }
}
