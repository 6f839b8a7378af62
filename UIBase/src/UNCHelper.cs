namespace UIBase
{
    using System;
    using System.Runtime.InteropServices;

    public static class UNCHelper
    {
        public static string ConvertPathToUNC(string path)
        {
            byte[] pathBytes;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The native side reads a null-terminated wide string: UTF-16 on Windows and
                // UTF-32 elsewhere. A null path is sent as empty.
                pathBytes = System.Text.Encoding.Unicode.GetBytes(path + "\0");
            }
            else
            {
                pathBytes = System.Text.Encoding.UTF32.GetBytes(path + "\0");
            }
            // The returned string is converted by a custom BSTR marshaller.
            return NativeMethods.unc_ToUnc(pathBytes);
        }

        private static class NativeMethods
        {
            [DllImport("tbplugswrapper", CharSet =CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern void unc_Init();

            [DllImport("tbplugswrapper", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringBStrMarshaller")]
            public static extern string unc_ToUnc(byte[] path);
        }

        static UNCHelper()
        {
            // Runs once, before the first conversion.
            NativeMethods.unc_Init();
        }
    }
}
