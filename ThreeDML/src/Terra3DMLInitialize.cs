/*
 * Reference-counts use of the native engine so that several callers share one native session.
 * Initialize calls the native start-up only when the count is zero, passing InitializingAppCode.
 * Uninitialize calls the native teardown once the count drops back to zero. Both methods run under
 * the same lock, so the count and the native calls cannot interleave across threads.
 */
namespace ThreeDML
{
    using System;

    public class Terra3DMLInitialize
    {
        private const int TERRAERR_START_WARNING = 22000;
        private const int TERRA_OPTIMUS_SETTINGS_CHANGED = 22006;
        private const int TERRA_OPTIMUS_SETTINGS_MANUAL = 22007;

        private static object sync = new object();
        private static int initCount = 0;
        /// <summary>
        /// Read only by the call that starts the engine, so it must be set before the first
        /// Initialize to have any effect.
        /// </summary>
        public static eInitializingApplication InitializingAppCode = eInitializingApplication.Default;

        public static void Initialize()
        {
            lock (sync)
            {
                if (initCount == 0)
                {
                    var errCode = NativeMethods.Terra3DMLInitialize((int)InitializingAppCode);
                    if (errCode != 0)
                    {
                        string warning = string.Empty;
                        if (errCode == TERRA_OPTIMUS_SETTINGS_CHANGED)
                        {
                            warning = Properties.Strings.IDS_WARNING_OPTIMUS_CHANGED;
                        }

                        if (errCode == TERRA_OPTIMUS_SETTINGS_MANUAL)
                        {
                            warning = Properties.Strings.IDS_WARNING_OPTIMUS_MANUAL;
                        }

                        // Other nonzero codes leave warning empty, so only the formatted error
                        // line is shown; the count is not raised on failure.
                        throw new Exception(string.Format(Properties.Strings.InitializeEngine_Error + Environment.NewLine + warning, errCode));
                    }
                }

                // Reached only when the engine is already running or has just started without
                // error.
                initCount += 1;
            }
        }

        public static void Uninitialize()
        {
            lock (sync)
            {
                initCount -= 1;
                {
                    if (initCount == 0)
                    {
                        NativeMethods.Terra3DMLUninitialize();
                    }
                }
            }
        }

        public enum eInitializingApplication : int
        {
            Default = 0,
            PM,
        }
    }
}
