/*
 * Forwards log4net events into a native logger through P/Invoke calls into tbplugswrapper. The
 * appender reads flag properties on each event: OPEN_CONTEXT and CLOSE_CONTEXT switch the native
 * logging context, and IGNORE_EVENT and DISPLAY_EVENT decide whether a message is written at all.
 * Messages that pass are prefixed with the event's timestamp and sent at error, warning or info
 * severity. CreateLoggerInstance registers the logger component and opens the default log file,
 * holding that handle in a static field. Handle classes close native log files when they are
 * released.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using log4net.Appender;
using log4net.Core;
using UIBase.Common;

namespace UIBase.Controller
{
  public class SLLoggerAppender : AppenderSkeleton
  {
    private SLLoggerWrapper _slLogger = new SLLoggerWrapper();

    /// <summary>
    /// Context markers are checked first and return early, so an event that carries OPEN_CONTEXT or
    /// CLOSE_CONTEXT never writes a message. Any exception is passed to log4net's ErrorHandler and
    /// is not thrown back into the logging call.
    /// </summary>
    protected override void Append(LoggingEvent loggingEvent)
    {
      try
      {
        if (loggingEvent.Properties.Contains("OPEN_CONTEXT"))
        {
          _slLogger.OpenContext(loggingEvent.Properties["OPEN_CONTEXT"].ToString());
          return;
        }
        if (loggingEvent.Properties.Contains("CLOSE_CONTEXT"))
        {
          _slLogger.CloseContext();
          return;
        }

        var eventMessage = loggingEvent.RenderedMessage;
        var exceptionMessage = GetExceptionMessage(loggingEvent);
        // The exception text is added on a new line only when it is non-empty, e.g. "Load failed"
        // plus "File missing" gives two lines.
        var fullMessage = string.IsNullOrEmpty(exceptionMessage) ? eventMessage : eventMessage + Environment.NewLine + exceptionMessage;

        // Error and Fatal, which rank above Warn, are written as errors unless they are flagged
        // IGNORE_EVENT. Warn and lower levels are written only when they are flagged
        // DISPLAY_EVENT; otherwise they are dropped without any output.
        if (loggingEvent.Level > Level.Warn && !loggingEvent.Properties.Contains("IGNORE_EVENT"))
        {
          _slLogger.LogError(loggingEvent.TimeStamp.ToString() + " " + fullMessage);
        }
        else if (loggingEvent.Level == Level.Warn && loggingEvent.Properties.Contains("DISPLAY_EVENT"))
        {
          _slLogger.LogWarning(loggingEvent.TimeStamp.ToString() + " " + fullMessage);
        }
        else if (loggingEvent.Level < Level.Warn && loggingEvent.Properties.Contains("DISPLAY_EVENT"))
        {
          _slLogger.LogMessage(loggingEvent.TimeStamp.ToString() + " " + fullMessage);
        }
      }
      catch (Exception exception)
      {
        ErrorHandler.Error("An error occurred while adding new server message.", exception);
      }
    }

    /// <summary>
    /// Only one level is examined. When an inner exception exists, its message replaces the outer
    /// one: an outer "A" wrapping an inner "B" yields "B". An event with no exception yields an
    /// empty string.
    /// </summary>
    private static string GetExceptionMessage(LoggingEvent loggingEvent)
    {
      string message = string.Empty;
      if (loggingEvent.ExceptionObject != null)
      {
        message = loggingEvent.ExceptionObject.Message;
        if (loggingEvent.ExceptionObject.InnerException != null)
        {
          message = loggingEvent.ExceptionObject.InnerException.Message;
        }
      }
      return message;
    }
  }

  public class SLLoggerWrapper
  {
    /// <summary>
    /// The default log file's handle, held for the process's life so that no finalizer closes the
    /// file while logging goes on.
    /// </summary>
    private static LogFileSafeHandle _defaultLogFile;

    /// <summary>
    /// The component is registered before the default file is created. The caller owns the returned
    /// IDisposable. A second call overwrites the static handle, so the earlier handle is released
    /// only by its finalizer.
    /// </summary>
    public static IDisposable CreateLoggerInstance()
    {
      IDisposable res = UIBase.Controller.ComLoaderWrapper.RegisterLoggerActiveX();
      _defaultLogFile = NativeMethods.logger_CreateDefaultFile();
      return res;
    }

    public static LogFileSafeHandle OpenLogFile(string fileName)
    {
      return NativeMethods.logger_OpenLogFileAll(fileName);
    }

    public void LogError(string message)
    {
      NativeMethods.logger_Log(Severity.SL_ERROR, message);
    }

    public void LogWarning(string message)
    {
      NativeMethods.logger_Log(Severity.SL_WARNING, message);
    }

    public void LogMessage(string message)
    {
      NativeMethods.logger_Log(Severity.SL_INFO, message);
    }

    /// <summary>
    /// The current context is closed before the new one opens, so opening a context always ends the
    /// previous one first.
    /// </summary>
    public void OpenContext(string name)
    {
      CloseContext();
      NativeMethods.logger_OpenContext(name);
    }

    public void CloseContext()
    {
      NativeMethods.logger_CloseContext();
    }

    /// <summary>
    /// Zero and -1 count as invalid handles. A failed native open therefore gives IsInvalid true,
    /// and ReleaseHandle is not run for that handle.
    /// </summary>
    public class LogFileSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
      public LogFileSafeHandle() : base(true) { }

      protected override bool ReleaseHandle()
      {
        // Returns true without checking the native call, so release is never reported as failed.
        NativeMethods.logger_CloseLogFile(this.handle);
        
        return true;
      }

      public string GetFileName()
      {
        return NativeMethods.logger_GetFileName(this.handle);
      }
    }

    /// <summary>
    /// The enum is marshalled as its integer, so these numbers must match the native logger's
    /// severity codes.
    /// </summary>
    private enum Severity {
                             SL_FATAL = 5,
                             SL_ERROR = 10,
                             SL_WARNING = 15,
                             SL_INFO = 20,
                             SL_DEBUG = 25,
                             SL_DEBUG2 = 30
                           }

    /// <summary>
    /// Every entry point uses cdecl. String arguments go through SGStringTCharMarshaller, and the
    /// returned file name comes back through SGStringBStrMarshaller.
    /// </summary>
    static class NativeMethods
    {
      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern void logger_Log(Severity severity, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringTCharMarshaller")] string message);

      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern LogFileSafeHandle logger_OpenLogFileAll([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringTCharMarshaller")] string fileName);
      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      [return:MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringBStrMarshaller")]
      public static extern string logger_GetFileName(IntPtr handle);
      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern void logger_CloseLogFile(IntPtr handle);
      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern void logger_OpenContext([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "UIBase.Common.SGStringTCharMarshaller")] string name);
      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern void logger_CloseContext();

      [DllImport("tbplugswrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
      public static extern LogFileSafeHandle logger_CreateDefaultFile();
    }
  }
}
