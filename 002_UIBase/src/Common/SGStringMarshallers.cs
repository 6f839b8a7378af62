namespace UIBase.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Marshals a string as the native logger's TCHAR string: UTF-16 on Windows, UTF-8 elsewhere.
    /// </summary>
    public class SGStringTCharMarshaller : ICustomMarshaler
    {
        private static readonly SGStringTCharMarshaller instance = new SGStringTCharMarshaller();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Marshal.StringToHGlobalUni((string)managedObj)
                : Marshal.StringToCoTaskMemUTF8((string)managedObj);
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Marshal.PtrToStringUni(pNativeData)
                : Marshal.PtrToStringUTF8(pNativeData);
        }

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
