using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// Represenents info about mesh in native code
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
public struct MeshInfo3DML
{
    /// <summary>
    /// LowerBoundX
    /// </summary>
    public double MinX;

    /// <summary>
    /// LowerBoundY (up axis)
    /// </summary>
    public double MinY;

    /// <summary>
    /// LowerBoundZ
    /// </summary>
    public double MinZ;

    /// <summary>
    /// UpperBoundX
    /// </summary>
    public double MaxX;

    /// <summary>
    /// UpperBoundY (up axis)
    /// </summary>
    public double MaxY;

    /// <summary>
    /// UpperBoundZ
    /// </summary>
    public double MaxZ;

    /// <summary>
    /// Center of bounding box X
    /// </summary>
    public double CenterX;

    /// <summary>
    /// Center of bounding box Y
    /// </summary>
    public double CenterY;

    /// <summary>
    /// Center of bounding box Z
    /// </summary>
    public double CenterZ;

    /// <summary>
    /// Resolution
    /// </summary>
    public double Resolution;
}
