using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// Where and how the engine places a model: centre, rotation and scale, the source and target
/// projections as BSTRs, and the model itself when it is not read from a file.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal class ModelGeo3DML : IDisposable
{
    public double CenterX;
    public double CenterY;
    public double CenterZ;
    public double Yaw;
    public double Pitch;
    public double Roll;
    public double ScaleX;
    public double ScaleY;
    public double ScaleZ;
    public IntPtr SourceProjection;
    public IntPtr TargetProjection;
    public IntPtr ModelData;
    public uint ModelDataLength;

    /// <summary>
    /// Frees the projections' BSTRs; ModelData belongs to the caller.
    /// </summary>
    public void Dispose()
    {
        if (SourceProjection != IntPtr.Zero)
        {
            Marshal.FreeBSTR(SourceProjection);
            SourceProjection = IntPtr.Zero;
        }
        if (TargetProjection != IntPtr.Zero)
        {
            Marshal.FreeBSTR(TargetProjection);
            TargetProjection = IntPtr.Zero;
        }
    }
}
