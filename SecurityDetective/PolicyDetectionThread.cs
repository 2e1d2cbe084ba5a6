/*
 * Collects a machine's policy data into four shared strings and five exported text files, then
 * writes all of it as CDATA under a "policies" XML element. GetData drives the sequence: it
 * deletes old output and runs auditpol and secedit through RunCommand. It then reads the two
 * default domain GPO reports, through the Group Policy API or a WSF script fallback. Last, it
 * starts GetLocalPolicies on a background thread and polls a shared event until that thread
 * finishes, is cancelled or passes two minutes. GetLocalPolicies drives the Local Security Policy
 * console through MMC automation, and SetActiveViewWithTimeout dismisses dialogs that block
 * navigation. AddXml must run after collection, because it reads the shared fields and files and
 * closes the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Threading;
using System.Diagnostics;
using SecurityDetective;
using Utility;
using Microsoft.GroupPolicy;
using MMC20;
using System.Runtime.InteropServices;
using System.Text;

namespace SecurityDetective
{
    /// <summary>
    /// All state is static, so only one collection can run at a time. GetData or GetData2 must run
    /// first, because they create the log that every other method writes to directly.
    /// </summary>
    static class PoliciesDetection
    {
        /// <summary>
        /// Raw text of the auditpol backup file; it stays empty when the command wrote to standard
        /// error or the file could not be read.
        /// </summary>
        public static string auditpolOutput = "";
        /// <summary>
        /// Text of the exported security template, filled by GetSecedit or GetData2 under the same
        /// standard-error rule as auditpolOutput.
        /// </summary>
        public static string seceditOutput = "";
        /// <summary>
        /// Default Domain Policy report HTML, trimmed to the text after the gposummary class
        /// attribute. Empty means not found yet, and GetData uses that to trigger the script
        /// fallback.
        /// </summary>
        public static string ddpOutput = "";
        /// <summary>
        /// Same as ddpOutput, but for the Default Domain Controllers Policy report.
        /// </summary>
        public static string ddcpOutput = "";
        private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);
        /// <summary>
        /// Win32 key-down message and Enter virtual-key code, posted to stray console dialogs by
        /// SetActiveViewWithTimeout.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int VK_RETURN = 13;
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x08;
        private const int MOUSEEVENTF_RIGHTUP = 0x10;

        // Timer used to kill a spawned command that runs too long
        private static System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Set by OnTimedEvent when the timer fires and cleared at the start of each RunCommand.
        /// Callers read it right after RunCommand returns to learn whether their command was
        /// killed.
        /// </summary>
        private static bool _timedOut;
        /// <summary>
        /// The process RunCommand started most recently; OnTimedEvent kills whatever this refers to
        /// when it fires.
        /// </summary>
        private static Process p;
        private static Log log;
        /// <summary>
        /// Signalled by GetLocalPolicies on each of its exit paths, so that the polling loop in
        /// GetData can stop waiting; GetData closes it when the wait ends.
        /// </summary>
        private static ManualResetEvent _localPoliciesDoneEvent = new ManualResetEvent(false);


        // Needed to send messages to support MessageBoxes
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(int hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetWindowText(int hWnd, StringBuilder title, int size);
        [DllImport("user32.dll")]
        private static extern int FindWindow(string sClass, string sWindow); // hawnd: int
        [DllImport("user32.dll")]
        static public extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, string lParam);
        [DllImport("User32.Dll")]
        public static extern int PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern void mouse_event(long dwFlags, long dx, long dy, long cButtons, long dwExtraInfo);



        // GROUP POLICIES:

        private static void GetGroupPolicies()
        {
            // A failure creating the domain object or listing GPOs is logged by the outer catch
            // and leaves both report fields unchanged, so GetData falls back to the WSF script.
            log.Write("Getting group policies...", 0, true, true);
            try
            {
                // Get the domain
                GPDomain domain = new GPDomain();

                // Get a list of GPOs for the domain
                GpoCollection gpos = domain.GetAllGpos();

                // Only the two default GPOs are matched, by exact display name, and all others are
                // skipped; if two GPOs share a matched name, the later one overwrites the field.
                foreach (Gpo gpo in gpos)
                {
                    // The try is per GPO, so one unreadable GPO does not stop the scan of the
                    // rest.
                    try
                    {
                        if (gpo.DisplayName == "Default Domain Policy")
                        {
                            gpo.Computer.Policy.GetRegistry(true);

                            ddpOutput = gpo.GenerateReport(ReportType.Html);
                            // Keeps only the report text after the summary class attribute and
                            // drops the HTML header; what comes back when the marker is missing
                            // depends on GetStringAfter.
                            ddpOutput = MyUtility.GetStringAfter(ddpOutput, "class=\"gposummary\">");
                        }
                        else if (gpo.DisplayName == "Default Domain Controllers Policy")
                        {
                            gpo.Computer.Policy.GetRegistry(true);

                            ddcpOutput = gpo.GenerateReport(ReportType.Html);
                            ddcpOutput = MyUtility.GetStringAfter(ddcpOutput, "class=\"gposummary\">");
                        }
                    }
                    catch(Exception ex) 
                    {
                        log.Write("GPO EXCEPTION: " + ex.ToString(), 0, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Write("GetGroupPolicies EXCEPTION: " + ex.ToString(), 0, true, true);
            }
        }


        // This procedure is called when the RSAT (Remote Server Administration Tools) are not installed, and uses a WSF script to perform the same
        // function offered by the DLL
        public static string GetGpoViaWsfScript(string gpo)
        {
            // The script is expected to write "<gpo>.html" into the current directory. The old
            // copy is deleted first, so a report left from an earlier run is not taken as fresh
            // output.
            try
            {
                string retVal = gpo + ".html";
                MyUtility.FileDelete(retVal);

                // 300000 ms gives the script five minutes before the timer kills it.
                int timeout = 300000;
                string stdErr = "";
                RunCommand("cscript.exe", "/nologo GetReportsForGPO.wsf \"" + gpo + "\" \"" + DataCollection.cwd + "\"", timeout, ref stdErr);

                // Success is judged only by whether the output file exists; neither the captured
                // output nor stdErr is checked.
                if (File.Exists(retVal))
                {
                    return File.ReadAllText(retVal);
                }
            }
            catch (Exception) { }
            // Any failure returns an empty string, which leaves an empty report element in the
            // XML.
            return "";
        }


        /// <summary>
        /// Entry point for collection, and it must run before AddXml. Each step logs its failures
        /// instead of throwing them, so a missing tool only leaves its own field or file empty
        /// while the later steps still run.
        /// </summary>
        public static void GetData()
        {
            log = new Log(DataCollection.workdir, "securityDetectivePolicies", "log");
            log.Open();
            log.Write("Start of Log", 0, true, true);

            // Delete existing output files
            try
            {
                // Old exports are removed first, so AddXml cannot pick up results from an earlier
                // run when this run fails to regenerate them.
                MyUtility.FileDelete(DataCollection.workdir + "\\SD-PasswordPolicy.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\SD-AccountLockoutPolicy.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\SD-AuditPolicy.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\SD-UserRightsAssignment.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\SD-SecurityOptions.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\auditpol.txt");
                MyUtility.FileDelete(DataCollection.workdir + "\\secedit.txt");
            }
            catch { }

            // Collect auditpol and secedit output
            GetAuditPol();
            GetSecedit();

            try
            {
                // The Group Policy API lookup runs only when getGpos is set; otherwise both fields
                // stay empty and the script fallback below runs for each.
                if(DataCollection.getGpos) GetGroupPolicies();
            }
            catch (Exception ex)
            {
                log.Write("GetGroupPolicies (from pd): " + ex.ToString(), 0, true, true);
            }

            // Empty means the API route did not run or did not find this GPO, so the script route
            // is tried; it may also return empty.
            if (ddpOutput == "")
            {
                log.Write("Default Domain Policy GPO not detected, trying alternate way...", 0, true, true);
                ddpOutput = GetGpoViaWsfScript("Default Domain Policy");
            }
            if (ddcpOutput == "")
            {
                log.Write("Default Domain Controllers Policy GPO not detected, trying alternate way...", 0, true, true);
                ddcpOutput = GetGpoViaWsfScript("Default Domain Controllers Policy");
            }

            // Get pids for processes named "mmc" before we start the secpol process (so we can compare after)
            List<int> pidsBefore = MyUtility.GetPidsByProcessByName("mmc");

            // The MMC automation calls can hang, so local policies are read on their own thread
            // and the loop below bounds the wait. The background flag keeps a stuck thread from
            // holding the process open.
            Thread t = new Thread(GetLocalPolicies);
            t.IsBackground = true;
            t.Start();

            // complete becomes true only when GetLocalPolicies signals the event.
            bool complete = false;
            DateTime start = DateTime.UtcNow;

            while (!complete && !DataCollection.cancelCollection)
            {
                // The wait runs in 250 ms slices, so cancellation and the two-minute limit are
                // checked about four times a second.
                complete = _localPoliciesDoneEvent.WaitOne(250, false);

                TimeSpan ts = DateTime.UtcNow.Subtract(start);
                // After two minutes, the mmc processes that are new are found by removing the
                // earlier pids from the current list. For example, before {100} and after {100,
                // 240} leaves {240}, which is killed.
                if (ts.TotalMinutes > 2)
                {
                    List<int> pidsAfter = MyUtility.GetPidsByProcessByName("mmc");

                    // Now, get pid of mmc process and shut it down (by killing it)
                    foreach (int pid in pidsBefore)
                    {
                        pidsAfter.Remove(pid);
                    }
                    // Only the first new pid is killed. If none appeared, nothing is killed, and
                    // the loop still ends on the break below.
                    if (pidsAfter.Count > 0)
                    {
                        Process process = Process.GetProcessById(pidsAfter[0]);
                        try
                        {
                            process.Kill();
                        }
                        catch { }
                    }

                    log.Write("GetLocalPolicies timed out.", 0, true, true);
                    break;
                }
            }

            // The event is closed whether the thread finished, timed out or was cancelled.
            _localPoliciesDoneEvent.Close();
            // A short pause gives the thread a chance to end on its own before it is aborted.
            System.Threading.Thread.Sleep(250);
            if (t.IsAlive)
            {
                try
                {
                    // Abort is the last resort for a thread still stuck inside an MMC call; a
                    // failure to abort is ignored.
                    t.Abort();
                }
                catch { }
            }

            log.Write("Finished.", 0, true, true);

            return;
        }

        /// <summary>
        /// Alternate collection path. It exports the security template, then runs getPolicies.bat,
        /// which is expected to leave both GPO reports as HTML files in the current directory. It
        /// opens the log itself, which AddXml later needs.
        /// </summary>
        public static void GetData2()
        {
            try
            {
                int timeout = 300000;
                string stdErr = "";

                log = new Log(DataCollection.workdir, "securityDetectivePolicies", "log");
                log.Open();
                log.Write("Start of Log", 0, true, true);

                log.Write("Running secedit...", 0, true, true);

                // 300000 ms, or five minutes, is the limit for each command.
                RunCommand("secedit.exe", "/export /cfg \"" + DataCollection.workdir + "\\secedit.txt\"", timeout, ref stdErr);
                if (_timedOut) log.Write("Timed out running secedit.", 0, true, true);
                if (stdErr == "") seceditOutput = SafeFileRead(DataCollection.workdir + "\\secedit.txt");
                else log.Write(stdErr, 0, true, true);

                log.Write("Running getPolicies...", 0, true, true);

                // The current directory is passed, quoted, as the batch file's only argument.
                RunCommand("getPolicies.bat", "\"" + System.Environment.CurrentDirectory + "\"", timeout, ref stdErr);
                if (_timedOut) log.Write("Timed out running getPolicies.", 0, true, true);
                // Any text on standard error is treated as failure and logged, and both report
                // fields are then left as they were.
                if (stdErr == "")
                {
                    ddpOutput = SafeFileRead("Default Domain Policy.html");
                    ddcpOutput = SafeFileRead("Default Domain Controllers Policy.html");
                }
                else log.Write(stdErr, 0, true, true);

                log.Write("Finished.", 0, true, true);
                return;

            }
            catch (Exception ex)
            {
                log.Write("EXCEPTION: " + ex.ToString(), 0, true, true);
            }
        }


        /// <summary>
        /// Runs a console program hidden, captures both streams and returns trimmed standard
        /// output; standard error comes back through the ref parameter. If starting or reading
        /// throws, the exception is logged and the return is empty.
        /// </summary>
        public static string RunCommand(string cmd, string args, int timeoutMs, ref string stdErr)
        {
            string retVal = "";

            try
            {
                // Reset on every call so that _timedOut describes only this command.
                _timedOut = false;
                _timer.Elapsed -= new System.Timers.ElapsedEventHandler(OnTimedEvent);
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                _timer.Interval = timeoutMs;
                // The timer is armed before the process starts, so the timeout also covers
                // startup; with AutoReset off, it fires at most once.
                _timer.Enabled = true;
                _timer.AutoReset = false;

                p = new Process();
                // Shell execute must be off for the streams to be redirected.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;

                p.Start();

                // ReadToEnd blocks until the process closes its output, so this read is what waits
                // for the command to finish; a kill by the timer also ends the read. Standard error
                // is read at the same time, so that a full error pipe cannot stall the command.
                System.Threading.Tasks.Task<string> stdErrRead = p.StandardError.ReadToEndAsync();
                retVal = p.StandardOutput.ReadToEnd().Trim();
                stdErr = stdErrRead.Result.Trim();

               // Disarming here stops this command's timer from firing later; if it already fired,
               // _timedOut is set.
               _timer.Enabled = false;

            }
            catch (Exception ex)
            {
                log.Write("RunCommand Exception: " + cmd + " " + args + ": " + ex.ToString(), 0, true, true);
            }

            return retVal;
        }


        /// <summary>
        /// Runs on a timer pool thread, not on the caller's thread. It kills the current process so
        /// that the blocked reads in RunCommand return. Errors such as the process having already
        /// exited are ignored.
        /// </summary>
        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            _timer.Enabled = false;
            _timedOut = true;
            try
            {
                p.Kill();
            }
            catch { }
        }


        /// <summary>
        /// Returns the whole file, or an empty string when the file is missing or cannot be read;
        /// exceptions are swallowed, never thrown.
        /// </summary>
        public static string SafeFileRead(string filename)
        {
            string retVal = "";
            try
            {
                if (File.Exists(filename))
                {
                    retVal = File.ReadAllText(filename);
                }
            }
            catch
            {
                retVal = "";
            }

            return retVal;
        }


        /// <summary>
        /// Treats the last element that Views enumerates as the newest view, and returns null when
        /// there are no views.
        /// </summary>
        private static View GetNewestView(Document doc)
        {
            View newestView = null;
            foreach (View view in doc.Views)
            {
                newestView = view;
            }

            return newestView;
        }

        /// <summary>
        /// Opens a new console window rooted at the named child of the parent view's list, using
        /// the context menu's "New Window from Here" entry. Returns null when the node or entry is
        /// absent, when a COM call throws, or when the newest view does not match the node.
        /// </summary>
        private static View NewView(Document doc, View parentView, string nodeName)
        {
            View rview = null;

            try
            {
                foreach (Node node in parentView.ListItems)
                {
                    if (node.Name == nodeName)
                    {
                        parentView.Select(node);
                        ContextMenu contextMenu = parentView.SelectionContextMenu;

                        IEnumerator en = contextMenu.GetEnumerator();
                        while (en.MoveNext())
                        {
                            MenuItem menuItem = (MenuItem)en.Current;

                            if (menuItem.Path == "New Window from Here")
                            {
                                menuItem.Execute();
                                // A short pause lets the console create the window before the view
                                // list is read.
                                Thread.Sleep(250);
                                rview = GetNewestView(doc);
                                // The memento check rejects a view that belongs to some other
                                // node. For example, with nodeName Audit Policy, the view is kept
                                // only if its memento contains the name in double quotes.
                                if (!rview.Memento.Contains("\"" + nodeName + "\""))
                                {
                                    rview = null;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch
            { }

            return rview;
        }


        /// <summary>
        /// Writes the four captured strings and the five exported files as CDATA elements under a
        /// new policies element. CDATA keeps the raw command and HTML text from being parsed as
        /// markup.
        /// </summary>
        public static void AddXml(ref XmlDocument xmlDoc, XmlElement parentNode)
        {
            try
            {
                // Add "policies" node
                XmlElement policiesElement = xmlDoc.CreateElement("policies");
                parentNode.AppendChild(policiesElement);

                // Add auditpol
                XmlElement node = xmlDoc.CreateElement("auditpolOutput");
                policiesElement.AppendChild(node);
                XmlCDataSection cdata = xmlDoc.CreateCDataSection(auditpolOutput);
                node.AppendChild(cdata);
                // Add secedit
                node = xmlDoc.CreateElement("seceditOutput");
                policiesElement.AppendChild(node);
                cdata = xmlDoc.CreateCDataSection(seceditOutput);
                node.AppendChild(cdata);
                // Add ddpOutput
                node = xmlDoc.CreateElement("ddpOutput");
                policiesElement.AppendChild(node);
                cdata = xmlDoc.CreateCDataSection(ddpOutput);
                node.AppendChild(cdata);
                // Add ddcpOutput
                node = xmlDoc.CreateElement("ddcpOutput");
                policiesElement.AppendChild(node);
                cdata = xmlDoc.CreateCDataSection(ddcpOutput);
                node.AppendChild(cdata);


                // Each file becomes its own element, named by the last argument; a missing file
                // still yields an empty element rather than no element.
                AddCdataFromFile(ref xmlDoc, policiesElement, DataCollection.workdir + @"\SD-PasswordPolicy.txt", "PasswordPolicy");
                AddCdataFromFile(ref xmlDoc, policiesElement, DataCollection.workdir + @"\SD-AccountLockoutPolicy.txt", "AccountLockoutPolicy");
                AddCdataFromFile(ref xmlDoc, policiesElement, DataCollection.workdir + @"\SD-AuditPolicy.txt", "AuditPolicy");
                AddCdataFromFile(ref xmlDoc, policiesElement, DataCollection.workdir + @"\SD-UserRightsAssignment.txt", "UserRightsAssignment");
                AddCdataFromFile(ref xmlDoc, policiesElement, DataCollection.workdir + @"\SD-SecurityOptions.txt", "SecurityOptions");
            }
            catch (Exception ex)
            {
                log.Write(ex.ToString(), 0, true, true);
            }

            // Closing the log sits outside the try, so it runs even when building the XML fails.
            log.Close();
        }

        /// <summary>
        /// File read errors are swallowed and give an empty CDATA section; XML errors here
        /// propagate to the catch in AddXml.
        /// </summary>
        private static void AddCdataFromFile(ref XmlDocument xmlDoc, XmlElement parentNode, string filename, string section)
        {
            string output = "";
            try
            {
                if (File.Exists(filename))
                {
                    output = File.ReadAllText(filename);
                }
            }
            catch { }

            XmlElement node = xmlDoc.CreateElement(section);
            parentNode.AppendChild(node);
            XmlCDataSection cdata = xmlDoc.CreateCDataSection(output);
            node.AppendChild(cdata);
        }


        /// <summary>
        /// Exports the effective security template to workdir\secedit.txt and stores its text. The
        /// file is read only when standard error was empty, so a timeout by itself does not stop
        /// the read.
        /// </summary>
        private static void GetSecedit()
        {
            int timeout = 300000;
            string stdErr = "";
            string filename = DataCollection.workdir + "\\secedit.txt";

            log.Write("Running secedit...", 0, true, true);

            RunCommand("secedit.exe", "/export /cfg \"" + filename + "\"", timeout, ref stdErr);
            if (_timedOut) log.Write("Timed out running secedit.", 0, true, true);
            if (stdErr == "") seceditOutput = SafeFileRead(filename);
            else log.Write(stdErr, 0, true, true);
        }


        /// <summary>
        /// Starts the Local Security Policy console through MMC automation and finds the mmc
        /// process it created by comparing pid lists. Returns an empty string on success, with app
        /// and process set; otherwise it returns an error text for the caller to log.
        /// </summary>
        private static string GetAppAndProcess(ref ApplicationClass app, ref Process process)
        {
            try
            {
                string consoleFile = "secpol.msc";
                // The snap-in must exist in the system directory, and checking first gives a
                // readable message instead of a COM error.
                if (!File.Exists(Environment.SystemDirectory + "\\" + consoleFile))
                {
                    return consoleFile + " does not exist in the Windows system directory.";
                }

                // Get pids for processes named "mmc" before we start the secpol process (so we can compare after)
                List<int> pidsBefore = MyUtility.GetPidsByProcessByName("mmc");

                app = new ApplicationClass();
                app.Load(consoleFile);

                List<int> pidsAfter = MyUtility.GetPidsByProcessByName("mmc");

                // Now, get pid of the new mmc process
                foreach (int pid in pidsBefore)
                {
                    pidsAfter.Remove(pid);
                }
                // If more than one new mmc process appeared in between, the first new pid is
                // taken; if none appeared, process stays null and an error is returned.
                if (pidsAfter.Count > 0)
                {
                    process = Process.GetProcessById(pidsAfter[0]);
                }
                if (process == null)
                {
                    return "Failed to get PID for MMC process.";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "";
        }


        /// <summary>
        /// Runs on the background thread started by GetData. It walks Account Policies and Local
        /// Policies under Security Settings, making each node active in one view and exporting its
        /// result list as tab-delimited text to workdir. Every exit path signals the done event.
        /// </summary>
        private static void GetLocalPolicies()
        {
            log.Write("Getting local policies...", 0, true, true);

            Process process = null;

            try
            {
                ApplicationClass app = null;
                // A non-empty err means either the console or its process was not obtained, so
                // nothing can be navigated.
                string err = GetAppAndProcess(ref app, ref process);
                if (err != "")
                {
                    log.Write(err, 0, true, true);
                    DataCollection.SafeSet(_localPoliciesDoneEvent);
                    return;
                }
                Document document = app.Document;
                document.Mode = DocumentMode.DocumentMode_User_SDI;

                ScopeNamespace scope = document.ScopeNamespace;
                Node rootNode = GetRootNode(document);
                if (rootNode == null)
                {
                    log.Write("Could not get root view from secpol.msc.", 0, true, true);
                    DataCollection.SafeSet(_localPoliciesDoneEvent);
                    return;
                }

                View parentView = null;
                // The last view is used for all navigation; every node is reached by changing that
                // view's active scope node.
                foreach (View view in document.Views)
                {
                    parentView = view;
                }
                SetActiveViewWithTimeout(parentView, rootNode, process);

                // GetNodeByName searches the result list of the currently active node, so each
                // lookup is preceded by making its parent active. For example, Password Policy is
                // found only while Account Policies is active.
                Node accountNode = GetNodeByName(document, parentView, "Account Policies");
                if (accountNode != null)
                {
                    // The node is expanded before its children are selected.
                    scope.Expand(accountNode);
                    SetActiveViewWithTimeout(parentView, accountNode, process);
                    Node itemNode = GetNodeByName(document, parentView, "Password Policy");
                    if (itemNode != null)
                    {
                        SetActiveViewWithTimeout(parentView, itemNode, process);
                        // ExportList saves the list the view currently shows, so the target node
                        // must be made active just before it.
                        parentView.ExportList(DataCollection.workdir + "\\SD-PasswordPolicy.txt", ExportListOptions.ExportListOptions_TabDelimited);
                    }
                    // Returning to the parent brings the next sibling back into the list.
                    SetActiveViewWithTimeout(parentView, accountNode, process);
                    itemNode = GetNodeByName(document, parentView, "Account Lockout Policy");
                    if (itemNode != null)
                    {
                        SetActiveViewWithTimeout(parentView, itemNode, process);
                        parentView.ExportList(DataCollection.workdir + "\\SD-AccountLockoutPolicy.txt", ExportListOptions.ExportListOptions_TabDelimited);
                    }
                }
                // Back to the root so that Local Policies appears in the list.
                SetActiveViewWithTimeout(parentView, rootNode, process);
                Node localNode = GetNodeByName(document, parentView, "Local Policies");
                if (localNode != null)
                {
                    scope.Expand(localNode);
                    SetActiveViewWithTimeout(parentView, localNode, process);
                    Node itemNode = GetNodeByName(document, parentView, "Audit Policy");
                    if (itemNode != null)
                    {
                        SetActiveViewWithTimeout(parentView, itemNode, process);
                        parentView.ExportList(DataCollection.workdir + "\\SD-AuditPolicy.txt", ExportListOptions.ExportListOptions_TabDelimited);
                    }
                    SetActiveViewWithTimeout(parentView, localNode, process);
                    itemNode = GetNodeByName(document, parentView, "User Rights Assignment");
                    if (itemNode != null)
                    {
                        SetActiveViewWithTimeout(parentView, itemNode, process);
                        parentView.ExportList(DataCollection.workdir + "\\SD-UserRightsAssignment.txt", ExportListOptions.ExportListOptions_TabDelimited);
                    }
                    SetActiveViewWithTimeout(parentView, localNode, process);
                    itemNode = GetNodeByName(document, parentView, "Security Options");
                    if (itemNode != null)
                    {
                        SetActiveViewWithTimeout(parentView, itemNode, process);
                        parentView.ExportList(DataCollection.workdir + "\\SD-SecurityOptions.txt", ExportListOptions.ExportListOptions_TabDelimited);
                    }
                }
                SetActiveViewWithTimeout(parentView, rootNode, process);
                // Quit closes the console. The kill below also runs when an exception skipped this
                // line.
                app.Quit();
            }
            catch(Exception ex) 
            {
                log.Write("GetLocalPolicies EXCEPTION: " + ex.ToString(), 0, true, true);
            }

            if (process != null)
            {
                try { process.Kill(); }
                catch { }
            }

            // Signalled last, so GetData stops waiting only after the MMC process has been dealt
            // with.
            DataCollection.SafeSet(_localPoliciesDoneEvent);

            return;
        }

        // Return the "Security Settings" node
        private static Node GetRootNode(Document doc)
        {
            // Starts at the newest view's active scope node and climbs through parents to the node
            // named Security Settings, then expands it so its children can be listed. A COM error,
            // including climbing past the top of the tree, is printed and gives null.
            try
            {
                ScopeNamespace scope = doc.ScopeNamespace;
                View initialView = GetNewestView(doc);
                Node nextNode = initialView.ActiveScopeNode;
                try
                {
                    while (nextNode.Name != "Security Settings") nextNode = scope.GetParent(nextNode);
                    if (nextNode.Name != "Security Settings") return null;
                    scope.Expand(nextNode);
                    return nextNode;
                }
                catch (Exception ex) { Console.WriteLine(ex.ToString()); }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }

            return null;
        }


        /// <summary>
        /// Linear search by exact display name over the view's result list, not the scope tree;
        /// returns null when the name is absent or enumeration throws.
        /// </summary>
        private static Node GetNodeByName(Document doc, View parentView, string nodeName)
        {
            try
            {
                foreach (Node node in parentView.ListItems)
                {
                    if (node.Name == nodeName)
                    {
                        return node;
                    }
                }
            }
            catch { }
            return null;
        }


        // Get all visible windows with titles (potential console apps)
        public static Dictionary<IntPtr, string> GetChildren(Process p)
        {
            // Enumerates the top-level windows owned by each thread of the process, keeping the
            // visible ones with non-empty titles, keyed by handle. Titles are read into a
            // 256-character buffer. An error, such as the process having exited, returns what was
            // collected so far.
            Dictionary<IntPtr, string> vals = new Dictionary<IntPtr, string>();
            try
            {
                foreach (ProcessThread pt in p.Threads)
                {
                    EnumThreadWindows(pt.Id,
                        (hWnd, lParam) =>
                        {
                            if (!IsWindowVisible(hWnd.ToInt32())) return true;

                            StringBuilder mWinText = new StringBuilder(256);
                            GetWindowText(hWnd.ToInt32(), mWinText, 256);
                            if (mWinText.Length == 0) return true;

                            vals.Add(hWnd, mWinText.ToString());
                            // Returning true continues the enumeration to the next window.
                            return true;
                        }
                        , IntPtr.Zero);
                }
            }
            catch { }
            return vals;
        }


        /// <summary>
        /// Makes a node active on a helper thread and waits up to two seconds, because setting
        /// ActiveScopeNode can block behind a modal dialog. On timeout it aborts the helper and
        /// posts Enter to every other titled window of the process. It returns true either way.
        /// </summary>
        private static bool SetActiveViewWithTimeout(View view, Node node, Process process)
        {
            MMC2ActiveViewObject mmc2 = new MMC2ActiveViewObject();
            mmc2.view = view;
            mmc2.node = node;
            Thread t = new Thread(new ParameterizedThreadStart(SetActiveView));
            t.IsBackground = true;
            t.Start(mmc2);
            if (mmc2.doneEvent.WaitOne(2000, false))
            {
                return true;
            }
            else
            {
                try
                {
                    t.Abort();
                }
                catch { }
                // Main window excluded below, so only the extra dialog windows receive the
                // keystroke.
                Dictionary<IntPtr, string> childWindows = GetChildren(process);
                foreach (KeyValuePair<IntPtr, string> handle in childWindows)
                {
                    // Skip main window handle
                    if (handle.Key == process.MainWindowHandle)
                    {
                        continue;
                    }
                    // Send keystroke (apparently most child windows are warning or error dialogs)
                    else
                    {
                        try
                        {
                            // PostMessage queues the key without waiting, so a hung dialog cannot
                            // block this thread.
                            PostMessage(handle.Key, WM_KEYDOWN, VK_RETURN, 0);
                        }
                        catch { }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Thread body for SetActiveViewWithTimeout. doneEvent is set only after the assignment
        /// returns, so a throw or a block leaves it unset and the waiter times out.
        /// </summary>
        public static void SetActiveView(object o)
        {
            try
            {
                MMC2ActiveViewObject mmc2 = o as MMC2ActiveViewObject;
                mmc2.view.ActiveScopeNode = mmc2.node;
                mmc2.doneEvent.Set();
            }
            catch { }
        }


        /// <summary>
        /// Backs up the audit policy to workdir\auditpol.txt and keeps the file text. As with
        /// secedit, text on standard error skips the read and is logged instead.
        /// </summary>
        private static void GetAuditPol()
        {
            int timeout = 300000;
            string stdErr = "";
            string filename = DataCollection.workdir + "\\auditpol.txt";

            log.Write("Running auditpol...", 0, true, true);

            RunCommand("auditpol.exe", "/backup /file:\"" + filename + "\"", timeout, ref stdErr);
            if (_timedOut)
            {
                log.Write("Timed out running auditpol.", 0, true, true);
            }
            if (stdErr == "")
            {
                auditpolOutput = SafeFileRead(filename);
            }
            else
            {
                log.Write(stdErr, 0, true, true);
            }
        }

    }


    /// <summary>
    /// Carries the view and target node to the helper thread, plus the event the helper sets on
    /// success. A new instance is created for each call, so each wait has its own event.
    /// </summary>
    public class MMC2ActiveViewObject
    {
        public View view;
        public Node node;
        public ManualResetEvent doneEvent = new ManualResetEvent(false);
    }

}
