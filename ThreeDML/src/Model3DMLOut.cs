using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// ShapeDll3DML out request for next XPL item (LOD or instance)
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
public struct Model3DMLOut
{
    /// <summary>
    /// XPL stream
    /// </summary>
    public IntPtr stream;

    /// <summary>
    /// XPL stream size
    /// </summary>
    public int streamSize;

    /// <summary>
    /// Release function pointer
    /// </summary>
    public IntPtr ReleaseXplItem;

    /// <summary>
    /// Number of triangles unclasified by source model
    /// </summary>
    public uint UnCategorizedTrianglesCount;

    /// <summary>
    /// Points of Model's bounding box with rotation landscaped
    /// </summary>
    public IntPtr RotatedBoxWKB;

    /// <summary>
    /// Size of RotatedBoxWKB
    /// </summary>
    public int RotatedBoxWKBSize;

    /// <summary>
    /// Release function pointer for Model's bounding box
    /// </summary>
    public IntPtr ReleaseWKBItem;

    /// <summary>
    /// Pointer to MeshInfo3DML info
    /// </summary>
    public IntPtr MeshInfo;
}
