/*
 * Runs the collection modes of the command-line collector. SetCommonGlobals reads the shared
 * settings once; each Start method then runs its collectors one after another, each in its own
 * try so that a failing collector is logged and the rest still run, and writes their results as
 * one XML document beside the logon events database and the collectors' logs.
 *
 * Arguments: -outdir <folder> (default: the current directory), -portserver <host> (the server
 * that answers the outbound port test), and for -detector: -sitekey <key> -scanid <id>.
 */
using System;
using System.IO;
using System.Xml;
using SecurityDetective;
using Utility;
using WUApiLib;


namespace DataCollectorGui {
    public static class CollectionManager {
        public const string xmlFile = "securityDetective.xml";
        public const string loginDbFile = "loginEvents.s3db";
        public const string updatesFile = "windowsUpdates.xml";
        private static string specialCase = "";
        private static Log log;

        public static void SetCommonGlobals(string[] args) {
            DataCollection.cwd = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string outdir = ArgValue(args, "-outdir");
            DataCollection.workdir = Path.GetFullPath(outdir == "" ? Environment.CurrentDirectory : outdir);
            Directory.CreateDirectory(DataCollection.workdir);
            string server = ArgValue(args, "-portserver");
            if (server != "") DataCollection.externalServer = server;
        }

        /// <summary>
        /// detector adds the ABDS scan; noConsole reads the policies through the alternate path,
        /// which drives no console.
        /// </summary>
        public static void StartCollectionsFromCmdLine(string[] args, bool detector, bool noConsole) {
            log = new Log(DataCollection.workdir, "collection", "log");
            log.Open();
            log.Write("Start of collection. Version " + Version.version + (specialCase != "" ? ", case " + specialCase : ""));

            Run("InternetConnection", InternetConnection.GetData);
            Run("TestOutboundPorts", TestOutboundPorts.GetData);
            if (noConsole) Run("PoliciesDetection", PoliciesDetection.GetData2);
            else Run("PoliciesDetection", PoliciesDetection.GetData);
            Run("LoginEvents", () => LoginEvents.GetData(Path.Combine(DataCollection.workdir, loginDbFile)));
            if (detector) Run("AbdsUtil", AbdsUtil.GetData);

            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("securityDetective");
            root.SetAttribute("version", Version.version);
            xmlDoc.AppendChild(root);
            if (specialCase != "") {
                XmlElement caseNode = xmlDoc.CreateElement("case");
                caseNode.AppendChild(xmlDoc.CreateTextNode(specialCase));
                root.AppendChild(caseNode);
            }
            Run("InternetConnection XML", () => InternetConnection.AddXml(ref xmlDoc, root));
            Run("TestOutboundPorts XML", () => TestOutboundPorts.AddXml(ref xmlDoc, root));
            Run("PoliciesDetection XML", () => PoliciesDetection.AddXml(ref xmlDoc, root));
            Run("Save XML", () => xmlDoc.Save(Path.Combine(DataCollection.workdir, xmlFile)));

            log.Write("End of collection.");
            log.Close();
        }

        public static void StartCollectionsFromCmdLineForDetector(string[] args) {
            DataCollection.abdsSiteKey = ArgValue(args, "-sitekey");
            DataCollection.abdsScanId = ArgValue(args, "-scanid");
            StartCollectionsFromCmdLine(args, true, false);
        }

        public static void StartCollectionsFromCmdLineForSpecialCase(string[] args, string caseName) {
            specialCase = caseName;
            StartCollectionsFromCmdLine(args, false, true);
        }

        /// <summary>
        /// Writes the missing software updates that the Windows Update Agent finds (title, KB
        /// articles, severity) as XML into the output folder.
        /// </summary>
        public static void StartGetWindowsUpdates() {
            log = new Log(DataCollection.workdir, "windowsUpdates", "log");
            log.Open();
            log.Write("Searching for missing updates...");
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement root = xmlDoc.CreateElement("windowsUpdates");
            root.SetAttribute("version", Version.version);
            xmlDoc.AppendChild(root);
            Run("Windows Update search", () => {
                UpdateSession session = new UpdateSession();
                IUpdateSearcher searcher = session.CreateUpdateSearcher();
                ISearchResult result = searcher.Search("IsInstalled=0 and Type='Software'");
                for (int i = 0; i < result.Updates.Count; i++) {
                    IUpdate update = result.Updates[i];
                    string kb = "";
                    for (int k = 0; k < update.KBArticleIDs.Count; k++) {
                        kb += (k > 0 ? "," : "") + "KB" + update.KBArticleIDs[k];
                    }
                    XmlElement node = xmlDoc.CreateElement("update");
                    node.SetAttribute("title", update.Title ?? "");
                    node.SetAttribute("kb", kb);
                    node.SetAttribute("severity", update.MsrcSeverity ?? "");
                    root.AppendChild(node);
                }
                log.Write("Missing updates: " + result.Updates.Count);
            });
            Run("Save XML", () => xmlDoc.Save(Path.Combine(DataCollection.workdir, updatesFile)));
            log.Write("End of Log");
            log.Close();
        }

        private static void Run(string name, Action collector) {
            try {
                collector();
            }
            catch (Exception e) {
                log.Write(name + " EXCEPTION: " + e.ToString());
            }
        }

        // The argument that follows the flag, or "" when the flag is missing or last.
        private static string ArgValue(string[] args, string flag) {
            for (int i = 0; i < args.Length - 1; i++) {
                if (String.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            }
            return "";
        }
    }
}
