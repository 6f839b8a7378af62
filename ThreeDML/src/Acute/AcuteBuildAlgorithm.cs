namespace ThreeDML.Acute
{
    /// <summary>
    /// Values of UploadAcuteTo3DML.BuildAlgorithm.
    /// </summary>
    internal static class AcuteBuildAlgorithm
    {
        /// <summary>
        /// Each mesh source keeps its own LOD tree: nothing is merged.
        /// </summary>
        public const int Optimal = 1;
    }
}
