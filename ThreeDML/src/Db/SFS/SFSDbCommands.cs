/*
 * Database query kinds with fixed numeric values, from a table-existence check through project,
 * mini-tree, index, mesh and feature lookups to mesh sizes in an area.
 */
namespace ThreeDML.Db.SFS;

internal enum SFSDbCommands
{
    TableExistsQuery = 0,
    SelectSchemaVersion = 1,
    SelectProjectsQuery = 2,
    GetMiniTreeCount = 3,
    GetIndexCountInBBox = 4,
    GetFeatureCountInBBox = 5,
    GetIndexIdsInBBox = 6,
    GetIndexAndMesh = 7,
    GetProjectFeatureLayers = 8,
    GetIndexAndMeshInBBox = 9,
    GetFeatureTableAttributes = 10,
    GetFeatureTableSrid = 11,
    GetFeatureTableGeometryType = 12,
    GetFeaturesWithSpatialQuery = 13,
    GetMeshSizesInArea = 14
}
