using System.Runtime.InteropServices;

namespace ThreeDML;

/// <summary>
/// A struct handed to native code with the pinned buffer it points into.
/// </summary>
internal class UnmanagedStructWrapper<T> : IDisposable where T : struct
{
    public GCHandle Handle { get; set; }

    public T Struct { get; set; }

    /// <summary>
    /// Frees the pin, if there is one.
    /// </summary>
    public void Dispose()
    {
        if (Handle.IsAllocated)
        {
            Handle.Free();
        }
    }
}
