namespace ThreeDML
{
    using System;

    /// <summary>
    /// Settings of the build algorithms, one instance per process; a caller may change them before a
    /// build starts.
    /// </summary>
    public class Configuration3DML
    {
        public static Configuration3DML Instance { get; } = new Configuration3DML();

        /// <summary>
        /// 1: each mesh source keeps its own tree; 2: one pyramid over all sources; 3: an octree merge
        /// per source.
        /// </summary>
        public int Acute_BuildAlgorithm { get; set; } = Acute.AcuteBuildAlgorithm.Optimal;

        /// <summary>
        /// The most tiles read from a mesh source; -1 for no limit.
        /// </summary>
        public int Acute_ParseTileLimit { get; set; } = -1;

        public int BufferQuadSegments { get; set; } = 2;

        /// <summary>
        /// Overlap, in metres, of the parts a large model is cut into.
        /// </summary>
        public double CutModels_CutOverlap { get; set; } = 0;

        /// <summary>
        /// Size, in metres, above which a model is cut; 0 cuts none.
        /// </summary>
        public double CutModels_SizeToCut { get; set; } = 0;

        public int MeshConversion_MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

        /// <summary>
        /// The resolution, in metres, given to a mesh whose resolution can not be told.
        /// </summary>
        public double MeshConversion_ResolutionDefaultOnError { get; set; } = 1;

        public int MiniTree_MemoryPartitionSize { get; set; } = 100000;

        public int MiniTree_PartitionSize { get; set; } = 1000;

        public int QuadTree_BuildAlgorithm { get; set; } = 2;

        public double QuadTree_DefaultBestResolution { get; set; } = 0.05;

        public int QuadTree_MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

        public int QuadTree_MemoryPartitionSize { get; set; } = 100000;

        public double QuadTree_MinRangeCoefficient { get; set; } = 1;

        public bool QuadTree_MinimizeChains { get; set; } = true;

        public double QuadTree_MinimizeChainsSizeCoefficient { get; set; } = 0.1;

        public int QuadTree_RootMeshSizeLimit { get; set; } = 1024 * 1024;

        public bool QuadTree_SnapToGrid { get; set; } = false;

        public int QuadTree_WorldResolutionPower { get; set; } = 20;

        /// <summary>
        /// double.MaxValue leaves the worst resolution to the build.
        /// </summary>
        public double QuadTree_WorstResolution { get; set; } = double.MaxValue;

        /// <summary>
        /// Resume a build whose settings changed.
        /// </summary>
        public bool Resume_IgnoreHash { get; set; } = false;

        public bool SQLite_UseRealSpatialIndex { get; set; } = true;

        /// <summary>
        /// The most features read from a layer; -1 for no limit.
        /// </summary>
        public int Shape_ParseLimit { get; set; } = -1;

        /// <summary>
        /// The part of a feature's area below which a classified piece is dropped.
        /// </summary>
        public double XplBuilderFeatureClassificator_FeatureAreaPercentageFilter { get; set; } = 0.01;
    }
}
