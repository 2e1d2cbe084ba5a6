/*
 * The command-line collector's modes, each run as its own process (PoliciesDetection.GetData runs
 * once per process) on the Windows host stand-ins: stubs/bin on PATH, WINDOWS_HOST_DIR at a copy
 * of stubs/host whose event log the tests write with times relative to now, and the port test
 * server answering the default ports on 127.0.0.1. Then, in process, the outbound port test's rules
 * and the scanner run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using SecurityDetective;
using Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shared by every class in the "collector" collection: xUnit makes one instance before the
    /// first of their tests and disposes it after the last. The constructor starts the port test
    /// server once, and Dispose stops it. Every other member is static, so tests call the helpers
    /// directly without the instance.
    /// </summary>
    public class CollectorFixture : IDisposable
    {
        /// <summary>
        /// Resolved once, when the type is first used, and then reused for every stubs path.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly Process server;

        public CollectorFixture()
        {
            // The server listens on the ports in TestOutboundPorts.ports at the moment the fixture
            // is built. OutboundPortTests swaps that list only for the length of one test and then
            // restores it.
            server = StartPortServer(TestOutboundPorts.ports.ToArray());
        }

        public void Dispose()
        {
            // Kill ends the server process without waiting for it to exit.
            server.Kill();
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Collector.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string NewFolder()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so no two calls share a
            // folder across tests or runs. Nothing here deletes these folders.
            string dir = Path.Combine(Path.GetTempPath(), "collector-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Waits until the server says it listens on every port, or 10 s when it could not bind one.
        public static Process StartPortServer(params string[] ports)
        {
            // Each port is its own command-line argument to the server, for example "47101/TCP
            // 47102/UDP".
            Process p = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PortTestServer.dll") + " " + String.Join(" ", ports))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Standard error is redirected and drained in the background with an empty handler, so
            // its output is read and thrown away rather than left to fill the pipe.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            // Reads exactly one line of standard output per port, so two ports need two lines. If
            // fewer lines arrive, Wait gives up after 10000 ms, the reading task keeps running,
            // and the process is returned anyway.
            System.Threading.Tasks.Task.Run(() => { for (int i = 0; i < ports.Length; i++) p.StandardOutput.ReadLine(); }).Wait(10000);
            return p;
        }

        /// <summary>
        /// A sample machine: stubs/host's files, with or without its GPO reports, and a Security
        /// log of logons 1 to 3 days old, a logoff, and a logon 40 days old.
        /// </summary>
        public static string HostDir(bool withGpo)
        {
            string host = NewFolder();
            string sample = Path.Combine(Root, "stubs", "host");
            // Copies only the top-level files of stubs/host; the gpo subfolder is copied below,
            // and only when withGpo is true.
            foreach (string file in Directory.GetFiles(sample)) File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
            if (withGpo)
            {
                Directory.CreateDirectory(Path.Combine(host, "gpo"));
                foreach (string file in Directory.GetFiles(Path.Combine(sample, "gpo"))) File.Copy(file, Path.Combine(host, "gpo", Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(host, "eventlogs"));
            // Five events: alice logs on 1 day ago (4624), bob 2 days ago (4625), carol 3 days ago
            // (4648, address "-"), alice logs off (4634), and dave logs on 40 days ago.
            // LogonEventsAreKeptByIdAndAgeInAPasswordDatabase expects only the first three to be
            // stored.
            string events = Event(4624, 1, "alice", "10.1.1.1") + Event(4625, 2, "bob", "10.1.1.2") + Event(4648, 3, "carol", "-")
                + Event(4634, 1, "alice", "") + Event(4624, 40, "dave", "10.1.1.4");
            // A single Events root element wraps all five events, so the file loads as one XML
            // document.
            File.WriteAllText(Path.Combine(host, "eventlogs", "Security.xml"), "<Events>" + events + "</Events>");
            return host;
        }

        private static string Event(int id, int daysAgo, string user, string ip)
        {
            // Each time is UTC now minus daysAgo, written in round-trip "o" format. That keeps
            // every event the same age whenever the tests run. Every event carries LogonType 3 and
            // the Windows event schema namespace.
            return "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>" + id
                + "</EventID><TimeCreated SystemTime=\"" + DateTime.UtcNow.AddDays(-daysAgo).ToString("o") + "\"/><Channel>Security</Channel></System>"
                + "<EventData><Data Name=\"TargetUserName\">" + user + "</Data><Data Name=\"LogonType\">3</Data><Data Name=\"IpAddress\">" + ip + "</Data></EventData></Event>";
        }

        /// <summary>
        /// Runs the program as a user would, from a folder of its own, and returns the output folder
        /// (not created beforehand: the program makes it).
        /// </summary>
        public static string Run(string host, params string[] args)
        {
            // Each run gets a fresh working folder, and the output folder is the "out" folder
            // inside it.
            string cwd = NewFolder();
            string outdir = Path.Combine(cwd, "out");
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = cwd };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NetworkDetectiveCmdline.dll"));
            // -outdir and -portserver come after the caller's arguments, so every run writes to
            // its own folder and checks its ports against 127.0.0.1.
            foreach (string arg in args.Concat(new[] { "-outdir", outdir, "-portserver", "127.0.0.1" })) psi.ArgumentList.Add(arg);
            psi.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["WINDOWS_HOST_DIR"] = host;
            using (Process p = Process.Start(psi))
            {
                // Fails the test if the program has not exited within 120000 ms. The exit code is
                // not checked; the tests judge a run only by the files it leaves behind.
                Assert.True(p.WaitForExit(120000));
            }
            return outdir;
        }

        public static XmlElement Xml(string outdir, string file)
        {
            XmlDocument doc = new XmlDocument();
            // Throws if the run did not write the file, which fails the calling test.
            doc.Load(Path.Combine(outdir, file));
            return doc.DocumentElement;
        }
    }

    /// <summary>
    /// Tests in one collection run one after another, not in parallel. This matters because
    /// OutboundPortTests and ScannerTests set static DataCollection fields.
    /// </summary>
    [CollectionDefinition("collector")]
    public class CollectorCollection : ICollectionFixture<CollectorFixture> { }

    [Collection("collector")]
    public class CollectorModeTests
    {
        private static string Text(XmlElement root, string path)
        {
            // A path that matches nothing makes SelectSingleNode return null, so the InnerText
            // access throws and the test fails.
            return root.SelectSingleNode(path).InnerText;
        }

        [Fact]
        public void DefaultRunCollectsAllIntoTheOutputFolder()
        {
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(true));
            XmlElement root = CollectorFixture.Xml(outdir, "securityDetective.xml");

            Assert.Equal("2.0.1120", root.GetAttribute("version"));
            Assert.NotNull(root.SelectSingleNode("internet/isConnected"));
            // Every default port must be reported True, since the fixture's server listens on all
            // of them.
            Assert.Equal(TestOutboundPorts.ports.Count, root.SelectNodes("outboundPorts/port[.='True']").Count);
            string host = Path.Combine(CollectorFixture.Root, "stubs", "host");
            // In a default run, the auditpol and secedit outputs must equal the sample files
            // character for character.
            Assert.Equal(File.ReadAllText(Path.Combine(host, "auditpol.csv")), Text(root, "policies/auditpolOutput"));
            Assert.Equal(File.ReadAllText(Path.Combine(host, "secedit.inf")), Text(root, "policies/seceditOutput"));
            string ddp = Text(root, "policies/ddpOutput");
            // The domain policy output must be filled, but without the "gposummary" text that the
            // special-case runs produce.
            Assert.True(ddp != "" && !ddp.Contains("gposummary"));
            Assert.NotEqual("", Text(root, "policies/ddcpOutput"));
            // A default run writes no case element at all.
            Assert.Null(root.SelectSingleNode("case"));
            foreach (string file in new[] { "loginEvents.s3db", "collection.log", "outboundPorts.log", "securityDetectivePolicies.log", "loginEvents.log" })
            {
                Assert.True(File.Exists(Path.Combine(outdir, file)), file);
            }
        }

        [Fact]
        public void DetectorRunAddsTheScanWithItsArguments()
        {
            // The tool folder holds no scanner, so abds.log records it as missing, while the
            // policies are still collected.
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(true), "-detector", "-sitekey", "KEY1", "-scanid", "SCAN1");

            Assert.Contains("ABDS exe is missing.", File.ReadAllText(Path.Combine(outdir, "abds.log")));
            Assert.NotEqual("", Text(CollectorFixture.Xml(outdir, "securityDetective.xml"), "policies/ddpOutput"));
        }

        [Theory]
        [InlineData("-pushtool", "pushtool")]
        [InlineData("-rdc", "rdc")]
        public void SpecialCaseRunTakesThePoliciesThroughTheScripts(string flag, string caseName)
        {
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(true), flag);
            XmlElement root = CollectorFixture.Xml(outdir, "securityDetective.xml");

            Assert.Equal(caseName, Text(root, "case"));
            // In the special cases the auditpol output is empty, while the secedit and both GPO
            // outputs come through the scripts.
            Assert.Equal("", Text(root, "policies/auditpolOutput"));
            Assert.Contains("MinimumPasswordLength", Text(root, "policies/seceditOutput"));
            Assert.Contains("gposummary", Text(root, "policies/ddpOutput"));
            Assert.Contains("gposummary", Text(root, "policies/ddcpOutput"));
            Assert.True(File.Exists(Path.Combine(outdir, "loginEvents.s3db")));
        }

        [Fact]
        public void GetUpdatesWritesTheMissingUpdatesOnly()
        {
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(true), "-getupdates");
            XmlNodeList updates = CollectorFixture.Xml(outdir, "windowsUpdates.xml").SelectNodes("update");

            // Three updates are expected, with KB5071546 first and rated Critical. These come from
            // whatever entries the updates search returns as not installed.
            Assert.Equal(3, updates.Count);
            Assert.Equal("KB5071546", ((XmlElement)updates[0]).GetAttribute("kb"));
            Assert.Equal("Critical", ((XmlElement)updates[0]).GetAttribute("severity"));
            // -getupdates writes only windowsUpdates.xml and skips the main report.
            Assert.False(File.Exists(Path.Combine(outdir, "securityDetective.xml")));
        }

        [Fact]
        public void LogonEventsAreKeptByIdAndAgeInAPasswordDatabase()
        {
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(true));
            string source = "Data Source=" + Path.Combine(outdir, "loginEvents.s3db") + ";";

            // Opening without the password parameters must return an error, which shows the
            // database is protected. Opening with extraDbParams must return "".
            Assert.NotEqual("", new SQLiteDatabase(source + DataCollection.extraDbParamsNoPwd).Open());
            SQLiteDatabase db = new SQLiteDatabase(source + DataCollection.extraDbParams);
            Assert.Equal("", db.Open());
            DataTable dt = new DataTable();
            db.GetDataTable("select accountname, eventId, sourceaddress from logonevents order by accountname", ref dt);
            db.Close();
            // Rows are ordered by account name. alice's logoff (4634) and dave's 40-day-old logon
            // are both absent.
            Assert.Equal(new[] { "alice 4624 10.1.1.1", "bob 4625 10.1.1.2", "carol 4648 -" },
                dt.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2]));
        }

        [Fact]
        public void WithoutADomainThePoliciesFallBackToTheScript()
        {
            // Without a gpo folder, both GPO lookups fail and the collector falls back to the
            // script.
            string outdir = CollectorFixture.Run(CollectorFixture.HostDir(false));
            string log = File.ReadAllText(Path.Combine(outdir, "securityDetectivePolicies.log"));

            Assert.Contains("GetGroupPolicies EXCEPTION", log);
            Assert.Contains("Default Domain Policy GPO not detected, trying alternate way...", log);
            Assert.Contains("Default Domain Controllers Policy GPO not detected, trying alternate way...", log);
            // After the fallback, the domain policy output ends up empty.
            Assert.Equal("", Text(CollectorFixture.Xml(outdir, "securityDetective.xml"), "policies/ddpOutput"));
        }
    }

    [Collection("collector")]
    public class OutboundPortTests
    {
        [Fact]
        public void EachEntryIsReportedAsTheServerAnswers()
        {
            // A second server answers only 47101/TCP and 47102/UDP, so 47103 and 47104 have no
            // listener. The fixture's server still holds the default ports.
            Process server = CollectorFixture.StartPortServer("47101/TCP", "47102/UDP");
            // The default list is kept so the finally block can restore it for later tests, even
            // if GetData throws.
            List<string> defaults = TestOutboundPorts.ports;
            try
            {
                DataCollection.workdir = CollectorFixture.NewFolder();
                DataCollection.externalServer = "127.0.0.1";
                // "47105" has no "/protocol" part. The log shows an IndexOutOfRangeException for
                // it, and AddXml reports it as number 0 with an empty protocol.
                TestOutboundPorts.ports = new List<string> { "47101/TCP", "47102/UDP", "47103/TCP", "47104/UDP", "47105" };
                TestOutboundPorts.GetData();
            }
            finally
            {
                server.Kill();
                TestOutboundPorts.ports = defaults;
            }
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("root"));
            // AddXml writes the results gathered by GetData under outboundPorts in the given
            // document.
            TestOutboundPorts.AddXml(ref doc, doc.DocumentElement);

            Dictionary<string, string> results = doc.SelectNodes("root/outboundPorts/port").Cast<XmlElement>()
                .ToDictionary(e => e.GetAttribute("number") + "/" + e.GetAttribute("protocol"), e => e.InnerText);
            Assert.Equal(new Dictionary<string, string> { ["47101/TCP"] = "True", ["47102/UDP"] = "True", ["47103/TCP"] = "False", ["47104/UDP"] = "False", ["0/"] = "False" }, results);
            Assert.Contains("PORT CHECK (47105): System.IndexOutOfRangeException", File.ReadAllText(Path.Combine(DataCollection.workdir, "outboundPorts.log")));
        }

        [Fact]
        public void ACancelledWorkerStillSignalsThatItIsDone()
        {
            // The worker is built for index 0.
            PortCheckThread worker = new PortCheckThread(0);
            // Cancellation is set before the start, and the finally block clears it again so later
            // tests in the collection are not cancelled.
            DataCollection.cancelCollection = true;
            try
            {
                worker.StartThread();
            }
            finally
            {
                DataCollection.cancelCollection = false;
            }

            // WaitOne(0) checks the event without waiting, so DoneEvent must already be set when
            // StartThread returns.
            Assert.True(worker.DoneEvent.WaitOne(0));
        }
    }

    [Collection("collector")]
    public class ScannerTests
    {
        [Fact]
        public async System.Threading.Tasks.Task AScannerThatWritesMuchToStandardErrorRunsToItsEnd()
        {
            string dir = CollectorFixture.NewFolder();
            DataCollection.workdir = dir;
            // The "tool" folder is never created. The scanner path below uses a backslash, which
            // Unix treats as part of a single file name in dir.
            DataCollection.cwd = Path.Combine(dir, "tool");
            DataCollection.abdsSiteKey = "KEY1";
            DataCollection.abdsScanId = "SCAN1";
            // The scanner is looked for at cwd + "\huntressscan.exe", which is one file name here.
            string exe = DataCollection.cwd + "\\huntressscan.exe";
            // The script writes 200000 'e' bytes to standard error, more than a Linux pipe buffer
            // of 64 KiB, before it echoes its two arguments to standard output. So the run only
            // finishes if standard error is read while the scanner is still running.
            File.WriteAllText(exe, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' e >&2\necho \"scanned $1 $2\"\n");
            // SetUnixFileMode gives the owner execute rights; this call works only on Unix.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            System.Threading.Tasks.Task run = System.Threading.Tasks.Task.Run(AbdsUtil.GetData);
            // Whichever task finishes first wins. If the scanner hangs, the 60 s delay finishes
            // first, Assert.Same fails, and the test ends instead of hanging.
            Assert.Same(run, await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(60000)));

            string log = File.ReadAllText(Path.Combine(dir, "abds.log"));
            Assert.Contains("StdOut: scanned KEY1 SCAN1", log);
            // The whole of standard error must appear in the log, not a truncated part of it.
            Assert.Contains("StdErr: " + new string('e', 200000), log);
        }
    }
}
