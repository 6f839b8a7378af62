using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// The engine's entry points ("terra"). Off Windows the build puts a stand-in for the engine
/// (stubs/terra) beside the assembly.
/// </summary>
internal static class NativeMethods
{
    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern int Terra3DMLInitialize(int appCode);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Terra3DMLUninitialize();

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern Terra3DMLIndexSafeHandle Terra3DMLIndexCreate();

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Terra3DMLIndexDestroy(IntPtr index);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Terra3DMLIndexAddData(Terra3DMLIndexSafeHandle index, IntPtr parent, long meshId,
        double centerX, double centerY, double centerZ, float radius, float radiusX, float radiusY, float radiusZ, float minRange);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Terra3DMLIndexAddTids(Terra3DMLIndexSafeHandle index, IntPtr parent, long[] tids, int count);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Terra3DMLIndexGetBlobSize(Terra3DMLIndexSafeHandle index);

    /// <summary>
    /// Writes the index blob into the buffer and returns the bytes written.
    /// </summary>
    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Terra3DMLIndexWriteBlobData(Terra3DMLIndexSafeHandle index, byte[] buffer);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern uint Terra3DMLConvert2XPLMulti(string path, ModelGeo3DML geo, [MarshalAs(UnmanagedType.Bool)] bool noClassification,
        FeatureInfo3DML[] features, int count, ref Loader3DSettings settings, out IntPtr array, out int size);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Terra3DMLReleaseXplMulti(IntPtr array, int size);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint Terra3DMLMergeModels(ModelData3DML[] models, uint count, double resolution, [MarshalAs(UnmanagedType.Bool)] bool nonPlanar,
        out IntPtr stream, out uint size, double[] newDimensions, out XPLSafeHandle xpl, ref Loader3DSettings settings);

    [DllImport("terra", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Terra3DMLReleaseXpl(IntPtr xpl);

    /// <summary>
    /// Reads a protected XML file (licence path only).
    /// </summary>
    [DllImport("terra", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.BStr)]
    public static extern string ReadXml(byte[] data, int size);
}

/// <summary>
/// An index tree the engine builds; destroyed through the engine.
/// </summary>
internal class Terra3DMLIndexSafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
{
    public Terra3DMLIndexSafeHandle() : base(true)
    {
    }

    protected override bool ReleaseHandle()
    {
        NativeMethods.Terra3DMLIndexDestroy(handle);
        return true;
    }
}

/// <summary>
/// A merged model the engine holds; released through the engine.
/// </summary>
internal class XPLSafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
{
    public XPLSafeHandle() : base(true)
    {
    }

    protected override bool ReleaseHandle()
    {
        NativeMethods.Terra3DMLReleaseXpl(handle);
        return true;
    }
}
