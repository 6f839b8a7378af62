namespace UIBase.Controller
{
    using System;

    public static class ComLoaderWrapper
    {
        /// <summary>
        /// Makes the native logger available to the caller until the result is disposed. The logger
        /// is the plain library that DllImport finds ("tbplugswrapper"), so there is no COM class to
        /// register and the registration holds nothing.
        /// </summary>
        public static IDisposable RegisterLoggerActiveX()
        {
            return new LoggerRegistration();
        }

        private sealed class LoggerRegistration : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
