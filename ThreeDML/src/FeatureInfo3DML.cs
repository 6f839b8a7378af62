/*
 * Native-interop feature record: WKB polygon pointer and length, ids and tolerance, 4-byte packed.
 */
using System.Runtime.InteropServices;

namespace ThreeDML;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
internal struct FeatureInfo3DML
{
    public IntPtr PolygonWKB;
    public uint PolygonLength;
    public long FeatureId;
    public uint LayerId;
    public double Tolerance;
}
