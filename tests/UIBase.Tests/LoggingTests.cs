using System;
using System.IO;
using System.Runtime.InteropServices;
using log4net;
using log4net.Config;
using UIBase.Controller;
using Xunit;

namespace UIBase.Tests
{
    /// <summary>
    /// The native log is one per process: its tests run one after another in this class.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Each file gets its own temp folder, so runs never collide.
        /// </summary>
        private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("uibase").FullName, name);

        [Fact]
        public void Log4netReachesTheNativeLogAsMarked()
        {
            // A fresh log4net repository per test keeps this appender away from other tests'
            // loggers.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, new SLLoggerAppender());
            var log = LogManager.GetLogger(repository.Name, "build");
            var path = TempFile("sl.log");
            using (SLLoggerWrapper.OpenLogFile(path))
            {
                // The inner exception's message must follow the error text on the next line.
                log.Error("disk full", new InvalidOperationException("outer", new IOException("no space")));
                log.WarnSL("slow source");
                // Plain Warn and Info stay out of the native log; only the SL-marked calls reach
                // it. Errors reach it unless ErrorNoSL is used.
                log.Warn("hidden warning");
                log.InfoSL("tile done");
                log.Info("hidden info");
                log.ErrorNoSL("hidden error");
            }
            var text = File.ReadAllText(path);
            // The newline is escaped so the regex matches it literally on any platform.
            Assert.Matches("ERROR .*disk full" + Environment.NewLine.Replace("\r", "\\r").Replace("\n", "\\n") + "no space", text);
            Assert.Contains("WARNING ", text);
            Assert.Contains("slow source", text);
            Assert.Contains("tile done", text);
            Assert.DoesNotContain("hidden", text);
            // The error takes two lines, so the three entries fill four lines: 4 - 1 = 3.
            Assert.Equal(3, text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length - 1);
        }

        [Fact]
        public void NativeLogIsControlledFromDotNet()
        {
            // The registration is released at the end of the test.
            using var registration = SLLoggerWrapper.CreateLoggerInstance();
            var path = TempFile("named.log");
            var logger = new SLLoggerWrapper();
            using (var file = SLLoggerWrapper.OpenLogFile(path))
            {
                Assert.Equal(path, file.GetFileName());
                logger.OpenContext("tiles");
                logger.LogError("e1");
                logger.OpenContext("mesh");
                logger.LogWarning("w1");
                logger.CloseContext();
                logger.LogMessage("m1");
            }
            // Once the file is closed, nothing more is written to it.
            logger.LogMessage("after close");
            var lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            // A line carries the innermost open context. After CloseContext the next message
            // carries none.
            Assert.EndsWith("ERROR [tiles] e1", lines[0]);
            Assert.EndsWith("WARNING [mesh] w1", lines[1]);
            Assert.EndsWith("INFO m1", lines[2]);
        }

        [Fact]
        public void PipeLogFollowsAProcessAndDebugLogIsTheDefaultFile()
        {
            // A pid other than this process's keeps the pipe log apart from this process's own
            // default log.
            uint pid = (uint)Environment.ProcessId + 100000;
            var pipe = Path.Combine(Path.GetTempPath(), "tbplugswrapper-pipe-" + pid + ".log");
            using (var wrapper = new SLPipeLoggerWrapper(pid))
            {
                // There is no default log file until the debug log is turned on.
                Assert.Equal(string.Empty, wrapper.GetDeafultLogFileName());
                wrapper.TurnOnDebugLog();
                wrapper.Log(SLPipeLoggerWrapper.Severity.SL_DEBUG, "piped");
                Assert.Contains("DEBUG piped", File.ReadAllText(pipe));
                // Debug messages go to both the pipe log and the default file.
                Assert.Contains("DEBUG piped", File.ReadAllText(wrapper.GetDeafultLogFileName()));
            }
            // Disposing the wrapper deletes the pipe log file.
            Assert.False(File.Exists(pipe));
        }

        /// <summary>
        /// NoInlining keeps the wrapper out of the test's own frame, so the GC can collect it
        /// before the second message.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void TurnOnDebugLogAndDrop() => new SLPipeLoggerWrapper(0).TurnOnDebugLog();

        [Fact]
        public void DefaultLogStaysOpenWhenItsHandlesAreReleased()
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, new SLLoggerAppender());
            var log = LogManager.GetLogger(repository.Name, "build");
            using var registration = SLLoggerWrapper.CreateLoggerInstance();
            TurnOnDebugLogAndDrop();
            log.InfoSL("before collection");
            // Collecting and running finalizers releases the dropped wrapper. The default log must
            // still take lines afterwards.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            log.InfoSL("after collection");
            var text = File.ReadAllText(Path.Combine(Path.GetTempPath(), "tbplugswrapper-" + Environment.ProcessId + ".log"));
            Assert.Contains("before collection", text);
            Assert.Contains("after collection", text);
        }

        /// <summary>
        /// libc's setenv changes the process environment itself, not only .NET's view of it.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void PathOnANetworkShareTakesItsUncForm()
        {
            var table = TempFile("mounts");
            // A mount table in the usual format, where \040 stands for a space in a mount point.
            File.WriteAllLines(table, new[]
            {
                "/dev/sda1 / ext4 rw 0 0",
                "//fileserver/maps /mnt/maps cifs rw 0 0",
                "nas:/export/data /mnt/my\\040data nfs4 rw 0 0",
            });
            setenv("UNC_MOUNT_TABLE", table, 1);
            // A cifs mount becomes a backslash UNC path, while the nfs mount keeps its host:path
            // form.
            Assert.Equal(@"\\fileserver\maps\city\a.obj", UNCHelper.ConvertPathToUNC("/mnt/maps/city/a.obj"));
            Assert.Equal("nas:/export/data/x.xml", UNCHelper.ConvertPathToUNC("/mnt/my data/x.xml"));
            // /mnt/mapsold starts with /mnt/maps but is not below it, so it stays unchanged.
            Assert.Equal("/mnt/mapsold/a.obj", UNCHelper.ConvertPathToUNC("/mnt/mapsold/a.obj"));
            // A path outside every mount is returned unchanged, non-ASCII characters included.
            Assert.Equal("/home/ünï/a.obj", UNCHelper.ConvertPathToUNC("/home/ünï/a.obj"));
        }
    }
}
