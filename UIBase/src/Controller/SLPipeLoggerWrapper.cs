/*
 * Wraps a native pipe logger for a given process. Constructing the wrapper with a nonzero process
 * ID creates a pipe log. Log sends severity-tagged messages through the native logger_Log.
 * TurnOnDebugLog opens a default log file whose name can be read back. Dispose closes only the
 * pipe handle; the default-log handle is released only when it is finalized.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UIBase.Controller
{
    public class SLPipeLoggerWrapper : IDisposable
    {
        private LogPipeSafeHandle _handle;
        private LogPipeSafeHandle _defaultLog;

        public enum Severity
        {
            SL_FATAL        = 5,
            SL_ERROR        = 10,
            SL_WARNING      = 15,
            SL_INFO         = 20,
            SL_DEBUG        = 25,
            SL_DEBUG2       = 30
        }

        public SLPipeLoggerWrapper(UInt32 processId)
        {
            // A process ID of 0 creates no pipe and leaves _handle null, which Dispose allows for.
            if (processId > 0)
            {
                _handle = NativeMethods.logger_CreatePipeLog(processId);
            }
        }

        public void Log(SLPipeLoggerWrapper.Severity sevirity, string message)
        {
            // _handle is not used here; the message goes to the native logger whether or not a
            // pipe was created.
            NativeMethods.logger_Log(sevirity, message);
        }

        public void TurnOnDebugLog()
        {
            // A second call replaces the earlier handle without closing it, so that handle waits
            // for its finalizer.
            _defaultLog = NativeMethods.logger_CreateDefaultFile();
        }

        public string GetDeafultLogFileName()
        {
            if(_defaultLog != null)
            {
                return _defaultLog.GetFileName();
            }

            // Returns an empty string until TurnOnDebugLog has run.
            return "";
        }

        public void Dispose()
        {
            if (_handle != null)
                _handle.Close();
        }

        internal class LogPipeSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public LogPipeSafeHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                // Deleting the pipe log is the release step; true is returned regardless of the
                // result.
                NativeMethods.logger_DeletePipeLog(handle);
                return true;
            }

            public string GetFileName()
            {
                return NativeMethods.logger_GetFileName(this.handle);
            }
        }

        private static class NativeMethods
        {
            [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern LogPipeSafeHandle logger_CreatePipeLog(UInt32 processId);
            [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void logger_DeletePipeLog(IntPtr handle);

            [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void logger_Log(SLPipeLoggerWrapper.Severity severity, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringTCharMarshaller")] string message);

            [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern LogPipeSafeHandle logger_CreateDefaultFile();
            [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringBStrMarshaller")]
            public static extern string logger_GetFileName(IntPtr handle);
        }
    }
}
