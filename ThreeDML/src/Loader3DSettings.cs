using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// How the engine loads and converts models; passed by reference to its entry points.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Loader3DSettings
{
    /// <summary>
    /// JPEG quality of the textures, 1 to 100.
    /// </summary>
    public int ImageQuality;

    /// <summary>
    /// Keep faces that are the same as another.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool DuplicateFaces;

    /// <summary>
    /// Size, in metres, above which a model is cut; 0 cuts none.
    /// </summary>
    public double Size2Cut;

    /// <summary>
    /// Overlap, in metres, of the cut parts.
    /// </summary>
    public double CutOverlap;

    /// <summary>
    /// Thin the geometry down to the resolution asked for.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool DoSimplify;

    public static Loader3DSettings Defaults()
    {
        return new Loader3DSettings { ImageQuality = 85, DuplicateFaces = true, Size2Cut = 0, CutOverlap = 0, DoSimplify = true };
    }
}
