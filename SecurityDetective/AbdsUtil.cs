/*
 * Runs the scanner executable from the tool's folder, passing the site key and scan id, logs its
 * output and kills it if it runs for more than 30 minutes. GetData opens a log, checks that the
 * executable exists, arms a one-shot timer, starts the process and then blocks until its output
 * streams close. OnTimedEvent shares the static p and timedOut fields with GetData, and ends those
 * blocking reads by killing the process.
 */
using System;

using System.IO;
using System.Management;
using System.Security;
using Utility;

namespace SecurityDetective
{
    public static class AbdsUtil
    {
        private static Utility.Log log;
        private static System.Diagnostics.Process p;
        private static bool timedOut = false;
        private static string exe = "huntressscan.exe";
        private static System.Timers.Timer timer = new System.Timers.Timer();
        public static void GetData()
        {
            try
            {
                log = new Utility.Log(DataCollection.workdir, "abds", "log");
                log.Open();
                log.Write("Start of Log");

                // The bare file name is resolved against DataCollection.cwd. The missing-file
                // check returns before any timer or process exists, so that exit leaves nothing
                // running.
                exe = DataCollection.cwd + "\\" + exe;
                if (!File.Exists(exe))
                {
                    log.Write("ABDS exe is missing.");
                    return;
                }

                // The timer is armed before the process starts, so the 30-minute limit also counts
                // start-up time. With AutoReset false it fires at most once.
                timer.Elapsed += OnTimedEvent;
                timer.Interval = 30 * 60 * 1000; // 30 mins
                timer.Enabled = true;
                timer.AutoReset = false; // don't reset, we handle that

                p = new System.Diagnostics.Process();

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = exe;
                // The key and id are joined with one space and no quoting, so a value containing
                // spaces would reach the scanner as extra arguments.
                p.StartInfo.Arguments = DataCollection.abdsSiteKey + " " + DataCollection.abdsScanId;
                p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;

                log.Write("Starting ABDS Agent...");

                p.Start();

                System.Threading.Thread.Sleep(2000);

                log.Write(@"PID: " + p.Id);

                log.Write("Waiting on process to finish...");

                // ReadToEnd returns only when the process closes standard output, either on normal
                // exit or after OnTimedEvent kills it. Standard error is read at the same time, so
                // that a full error pipe cannot stall the scanner while standard output is read.
                System.Threading.Tasks.Task<string> stderrRead = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd().Trim();
                string stderr = stderrRead.Result.Trim();

                // Disabling the timer once the reads finish stops a late kill after the process
                // has already ended.
                timer.Enabled = false;

                // Only OnTimedEvent sets timedOut, from a timer thread.
                if (timedOut)
                {
                    log.Write("ABDS agent timed out.");
                }

                log.Write("StdOut: " + stdout);
                log.Write("StdErr: " + stderr);

                log.Write("Finished.");
            }
            catch (Exception e)
            {
                log.Write(e.ToString());
            }
            // Releasing the process and closing the log are attempted after both the normal path and
            // the exception path, and any failure while closing is ignored.
            try
            {
                p?.Dispose();
                log.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when 30 minutes pass. Kill throws if the process has
        /// already exited, and the empty catch absorbs that.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            timer.Enabled = false;
            timedOut = true;
            try
            {
                p.Kill();
            }
            catch
            {
            }
        }
    }
}
