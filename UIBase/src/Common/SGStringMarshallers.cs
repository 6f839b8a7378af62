namespace UIBase.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Marshals a string as the native logger's TCHAR string: UTF-16 on Windows, UTF-8 elsewhere.
    /// </summary>
    public class SGStringTCharMarshaller : ICustomMarshaler
    {
        /// <summary>
        /// One shared instance serves every call; the cookie is ignored.
        /// </summary>
        private static readonly SGStringTCharMarshaller instance = new SGStringTCharMarshaller();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        /// <summary>
        /// Null maps to a null pointer. Each branch's allocator must match the free in
        /// CleanUpNativeData.
        /// </summary>
        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Marshal.StringToHGlobalUni((string)managedObj);
            }
            // The terminator is added before encoding, so "ab" becomes three bytes ending in zero.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes((string)managedObj + "\0");
            IntPtr native = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, native, bytes.Length);
            return native;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Marshal.PtrToStringUni(pNativeData);
            }
            // Counts the bytes before the first zero byte, without the terminator.
            int length = 0;
            while (Marshal.ReadByte(pNativeData, length) != 0)
            {
                length++;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(pNativeData, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Must stay paired with MarshalManagedToNative: FreeHGlobal for StringToHGlobalUni,
        /// FreeCoTaskMem for AllocCoTaskMem.
        /// </summary>
        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Marshal.FreeHGlobal(pNativeData);
            }
            else
            {
                Marshal.FreeCoTaskMem(pNativeData);
            }
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        /// <summary>
        /// -1 is the value a custom marshaler gives for a reference type such as string.
        /// </summary>
        public int GetNativeDataSize()
        {
            return -1;
        }
    }

    /// <summary>
    /// Marshals a BSTR handed back by native code into a string, and frees the BSTR.
    /// </summary>
    public class SGStringBStrMarshaller : ICustomMarshaler
    {
        private static readonly SGStringBStrMarshaller instance = new SGStringBStrMarshaller();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            // Null travels as a zero pointer both ways, which is why CleanUpNativeData checks for
            // zero.
            return managedObj == null ? IntPtr.Zero : Marshal.StringToBSTR((string)managedObj);
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return pNativeData == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(pNativeData);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                Marshal.FreeBSTR(pNativeData);
            }
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
