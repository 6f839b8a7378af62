using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// Structure describing model for ShapeDll3DML interface
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
internal struct ModelData3DML
{
    /// <summary>
    /// Model3DML data
    /// </summary>
    public IntPtr ModelData;

    /// <summary>
    /// Length of model data
    /// </summary>
    public uint ModelDataLength;

    /// <summary>
    /// Model matrix M_x
    /// </summary>
    public double X;

    /// <summary>
    /// Model matrix M_y
    /// </summary>
    public double Y;

    /// <summary>
    /// Model matrix M_z
    /// </summary>
    public double Z;
}
