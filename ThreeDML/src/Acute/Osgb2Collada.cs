/*
 * Converts a folder tree of .osgb files by running an external executable that sits beside this
 * assembly, passing it the source folder, target folder, metadata file and target SRS. Execute
 * registers a progress process sized by the .osgb file count, starts the executable with
 * redirected streams, and counts each stdout line that begins with the item prefix as one
 * processed item, while stderr lines are logged. A background task polls the process every 100 ms
 * and kills it when cancellation is requested. Once the process has exited, and only if not
 * cancelled, success requires exit code 0 and a LODTreeExport.xml in the target folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UIBase;
using log4net;
using ThreeDML.Properties;

namespace ThreeDML.Acute
{
    public class Osgb2Collada : AsyncTask
    {
        private string SourceFolder { get; set; }

        private string TargetFolder { get; set; }

        private string MetadataFilePath { get; set; }

        private string TargetSrsDefinition { get; set; }

        private Process ExportProcess { get; set; }

        /// <summary>
        /// Counts stderr lines seen so far; it is used only to write the context heading before the
        /// first error line.
        /// </summary>
        private int ErrorCount;

        private static ILog _logger = Logger.CreateLoggerForCurrentClass();

        /// <summary>
        /// Set to a full path in the constructor; StartExportProcess runs this file and uses its
        /// directory as the working directory.
        /// </summary>
        internal string ColladaExportProcessName { get; set; }
        /// <summary>
        /// Compared against the start of every stdout line; each line that starts with it adds one
        /// processed item to progress.
        /// </summary>
        internal string ItemProcessedString { get; set; }

        const string ColladaExportProcessNameDefault = "Osgb2Collada.exe";

        public Osgb2Collada(string sourceFolder, string metadataFilePath, string targetFolder, Projection targetProjection, SynchronizationToken syncToken = null)
            : base(syncToken)
        {
            this.SourceFolder = sourceFolder;
            this.MetadataFilePath = metadataFilePath;
            this.TargetFolder = targetFolder;
            // Used unless the projection has a non-empty authority name and a positive SRID; for
            // example authority "EPSG" with SRID 25830 gives "EPSG:25830".
            this.TargetSrsDefinition = "EPSG:4326";
            if (targetProjection != null)
            {
                var authorityName = targetProjection.GetAuthorityName();
                var authoritySid = targetProjection.GetAuthoritySrid();
                if (!string.IsNullOrEmpty(authorityName) && authoritySid > 0)
                {
                    this.TargetSrsDefinition = authorityName + ":" + authoritySid;
                }
            }
            this.ColladaExportProcessName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ColladaExportProcessNameDefault);
            this.ItemProcessedString = "Writing ";
        }

        public override void Execute()
        {
            // The progress total is the number of .osgb files found under the source folder,
            // searching all subfolders.
            var filesCount = Directory.GetFiles(this.SourceFolder,"*.osgb",SearchOption.AllDirectories).Length;
            this.SynchronizationToken.BuildProgressAggregator.RegisterProcess(new BuildProcess(Strings.Osgb2Collada_ConvertProcessName, filesCount, 1.0));

            this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ProcessStarted, 0);

            this.ExportProcess = StartExportProcess();
            // The process, with its handle and pipes, is released when Execute ends.
            using var exportProcess = this.ExportProcess;

            /* Monitoring thread. */
            Task monitoringTask = this.TaskFactory.StartNew(() =>
            {
                /* Support progress notification. */
                while (!this.ExportProcess.HasExited)
                {
                    /* Detect cancellation, and kill if it occurs. */
                    if (this.SynchronizationToken.CancelationRequested)
                    {
                        // After Kill, HasExited turns true and the loop ends, so cancellation also
                        // releases the WaitForExit call on the calling thread.
                        ExportProcess.Kill();
                    }

                    // Waits at most 100 ms and returns early if the process exits, which sets how
                    // often cancellation is polled.
                    this.ExportProcess.WaitForExit(100);
                }
            });

            /* Wait main process to finish. */
            this.ExportProcess.WaitForExit();

            /* Await until is notified and don't throw an exception. */
            monitoringTask.Wait();

            if (monitoringTask.IsFaulted)
            {
                throw monitoringTask.Exception.Flatten();
            }

            /* Ckech output only in process didn't exit normally. */
            if (!this.SynchronizationToken.CancelationRequested)
            {
                // Skipped on cancellation because a killed process leaves no valid exit code or
                // output to check.
                this.ValidateExportProcessOutput();
            }
        }

        public Process StartExportProcess()
        {
            var startInfo = new ProcessStartInfo();
            // Shell execution must be off for stream redirection and ArgumentList to take effect.
            startInfo.UseShellExecute = false;
            startInfo.FileName = this.ColladaExportProcessName;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(this.ColladaExportProcessName);
            // The arguments are positional: source folder, target folder, metadata file, then SRS;
            // ArgumentList quotes each one, so paths containing spaces stay single arguments.
            string[] argvs = new string[] { this.SourceFolder, this.TargetFolder, this.MetadataFilePath, this.TargetSrsDefinition };
            foreach (string argv in argvs)
            {
                startInfo.ArgumentList.Add(argv);
            }

            var process = Process.Start(startInfo);
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // asynchronous reading, so no line is delivered before a handler exists.
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return process;
        }

        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                // A null line marks the end of the redirected stream.
                if (e.Data == null)
                {
                    return;
                }

                if (e.Data.StartsWith(this.ItemProcessedString))
                {
                    this.SynchronizationToken.ReportProgress(SynchronizationToken.Progress.ItemProcessed, 1);
                }
            }
            catch (Exception ex)
            {
                // The handler runs on a stream-reading thread, so exceptions are logged here
                // instead of escaping from it.
                _logger.Error(ex.Message, ex);
            }
        }

        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e.Data == null)
                {
                    return;
                }

                // Writes the context heading once, just before the first error line, so the lines
                // that follow are indented beneath it.
                if (this.ErrorCount == 0)
                {
                    _logger.Error(Strings.Osgb2Collada_ContextName);
                }
                _logger.Error("    " + e.Data);
                this.ErrorCount++;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
        }

        public void ValidateExportProcessOutput()
        {
            /* Ensure that xml exists and process exit code is 0. */
            if (!File.Exists(Path.Combine(this.TargetFolder, "LODTreeExport.xml")) || this.ExportProcess.ExitCode != 0)
            {
                // Raised when the export file is missing or the exit code is non-zero.
                throw new Exception(Strings.Osgb2Collada_FailImporting);
            }
        }
    }
}
