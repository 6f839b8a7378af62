namespace UIBase
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    public static class Logger
    {
        /// <summary>
        /// Returns the log4net logger named after the class whose code calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static log4net.ILog CreateLoggerForCurrentClass()
        {
            return log4net.LogManager.GetLogger(new StackFrame(1, false).GetMethod().DeclaringType);
        }
    }
}
