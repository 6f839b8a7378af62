namespace UIBase
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    public class ROTHelper
    {
        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(false)]
        private interface IClassFactory
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int LockServer(bool fLock);
        }

        [DllImport("ole32", EntryPoint = "CreateBindCtx")]
        private static extern void CreateBindCtx(int reserved, out IBindCtx ppbc);
        [DllImport("ole32", EntryPoint = "GetRunningObjectTable")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        public static TInterfaceType GetSGWorldFromROT<TInterfaceType, TClassType>()
        {
            // Both type arguments must carry COM GUID attributes: the interface's IID and the
            // coclass's CLSID.
            Guid interfaceGuid = typeof(TInterfaceType).GUID;
            Guid classGuid = typeof(TClassType).GUID;
            return (TInterfaceType)(dynamic)GetSGWorldFromROT(interfaceGuid, classGuid);
        }

        public static object GetSGWorldFromROT(Guid interfaceGuid, Guid classGuid)
        {
            // Only an entry registered as "clsid:<guid>:!Default" is found, where <guid> is the
            // class GUID; the match ignores case.
            var moniker = GetMonikerByName($"clsid:{classGuid}:!Default");
            if (moniker == null)
                return null;

            IRunningObjectTable table;
            if (GetRunningObjectTable(0, out table) != 0)
                return null;

            table.GetObject(moniker, out object obj);
            // The object registered under that name is used as a class factory, and the instance
            // is created through it.
            var classFactory = (IClassFactory)obj;
            classFactory.CreateInstance(IntPtr.Zero, ref interfaceGuid, out IntPtr o);
            // Null is returned when the factory hands back no pointer.
            if (o == IntPtr.Zero)
            {
                return null;
            }
            // Wrap the pointer before releasing it. The wrapper keeps its own reference, so
            // releasing first could free the object.
            var SGWorld9 = Marshal.GetObjectForIUnknown(o);
            Marshal.ReleaseComObject(obj);
            Marshal.Release(o);
            return SGWorld9;
        }

        private static IMoniker GetMonikerByName(string name)
        {
            if (GetRunningObjectTable(0, out IRunningObjectTable table) == 0)
            {
                table.EnumRunning(out IEnumMoniker monikerEnumerator);
                IntPtr n = IntPtr.Zero;
                IMoniker[] moniker = new IMoniker[1];
                // Fetches one moniker per call. A null fetched-count pointer is allowed because
                // only one is requested.
                while (monikerEnumerator.Next(1, moniker, n) == 0)
                {
                    CreateBindCtx(0, out IBindCtx bindContext);
                    moniker[0].GetDisplayName(bindContext, null, out string displayName);
                    // The first running entry with a matching name wins.
                    if (displayName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                        return moniker[0];
                }
            }
            return null;
        }
    }
}
