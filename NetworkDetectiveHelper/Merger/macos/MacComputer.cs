/*
 * A macOS CDF's document (MacComputer and its parts) and MacParser, which reads it from JSON.
 * The JSON members have the names of the fields. Each part is one row of its NDF table: every
 * public field is a column of the same name (SqliteHelper.ObjectToDatabase).
 */
using System.Collections.Generic;
using System.Text.Json;
using NetworkDetectiveHelper.Merger.hipaa;


namespace NetworkDetectiveHelper.Merger.macos
{
    public static class MacParser
    {
        /// <summary>
        /// Field-only classes again need IncludeFields. These options are separate from
        /// LinuxParser's but set the same way, so both kinds of document are read by the same
        /// rules.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions() { IncludeFields = true };

        public static MacComputer Parse(string json)
        {
            // A JSON null for a string or object member replaces its initializer with null, so
            // callers cannot rely on the empty defaults for members that the document sets to
            // null.
            return JsonSerializer.Deserialize<MacComputer>(json, options);
        }
    }


    public class MacComputer
    {
        public string osArchitecture = "";
        public string fileVaultStatus = "";
        /// <summary>
        /// The presence of this member is what makes MergeEngine.DecodeCdfForLinuxAndMac set isMac,
        /// so a document reaches MacParser only when it has it.
        /// </summary>
        public MacSoftware software = new MacSoftware();
        public MacHardware hardware = new MacHardware();
        public MacDiagnostics diagnostics = new MacDiagnostics();
        public MacFirewall firewall = new MacFirewall();
        /// <summary>
        /// lastLogin and firewall each hold one object, whereas the Linux document has lists. A
        /// JSON array in either place throws JsonException.
        /// </summary>
        public MacLastLogin lastLogin = new MacLastLogin();
        public MacResolvConf resolvConf = new MacResolvConf();
        public List<MacNetwork> networkList = new List<MacNetwork>();
        public List<MacApp> appList = new List<MacApp>();
        public List<MacMemoryBank> memoryBankList = new List<MacMemoryBank>();
        public List<MacMountPoint> mountPointList = new List<MacMountPoint>();
        public List<MacListeningPortLocal> listeningPortsLocal = new List<MacListeningPortLocal>();
        public List<HipaaMedicalFile> hipaaMedicalFiles = new List<HipaaMedicalFile>();
        public List<HipaaMailFile> hipaaMailFiles = new List<HipaaMailFile>();
    }


    public class MacSoftware
    {
        public string computerName = "";
        public string kernelVersion = "";
        public string systemVersion = "";
    }


    public class MacHardware
    {
        public string modelName = "";
        public string processorName = "";
        public string processorSpeed = "";
        public string numberOfProcessors = "";
        public string totalNumberOfCores = "";
        public string memory = "";
    }


    public class MacDiagnostics
    {
        public string lastRun = "";
        public string result = "";
    }


    public class MacFirewall
    {
        public string status = "";
    }


    public class MacLastLogin
    {
        public string user = "";
        public string time = "";
    }


    public class MacResolvConf
    {
        public string domain = "";
        public List<string> dnsServers = new List<string>();
        public List<string> searchDomains = new List<string>();
    }


    public class MacNetwork
    {
        /// <summary>
        /// This is a single string, not a list, so an array of addresses in the JSON would not
        /// deserialize into it.
        /// </summary>
        public string ipV4Addresses = "";
    }


    public class MacApp
    {
        public string name = "";
        public string version = "";
    }


    public class MacMemoryBank
    {
        public string slot = "";
        public string size = "";
    }


    public class MacMountPoint
    {
        public string device = "";
        public string path = "";
    }


    public class MacListeningPortLocal
    {
        public string port = "";
        public string protocol = "";
    }
}
