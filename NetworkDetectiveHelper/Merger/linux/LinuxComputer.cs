/*
 * A Linux CDF's document (LinuxComputer and its parts) and LinuxParser, which reads it from JSON.
 * The JSON members have the names of the fields. Each part is one row of its NDF table: every
 * public field is a column of the same name (SqliteHelper.ObjectToDatabase).
 */
using System.Collections.Generic;
using System.Text.Json;
using NetworkDetectiveHelper.Merger.hipaa;


namespace NetworkDetectiveHelper.Merger.linux
{
    public static class LinuxParser
    {
        /// <summary>
        /// IncludeFields is required because System.Text.Json reads only public properties by
        /// default, and every member of these classes is a field; without it Parse would return a
        /// LinuxComputer with every value left at its default. One instance is kept because the
        /// serializer caches type metadata for each options object.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions() { IncludeFields = true };

        public static LinuxComputer Parse(string json)
        {
            // Returns null when the JSON text is the literal null, and throws JsonException when a
            // member has the wrong JSON kind.
            return JsonSerializer.Deserialize<LinuxComputer>(json, options);
        }
    }


    /// <summary>
    /// Member names are matched case-sensitively, so a JSON hostName would not fill hostname.
    /// Members the document lacks keep the initializers below (empty strings and empty lists), and
    /// members with no matching field are skipped.
    /// </summary>
    public class LinuxComputer
    {
        public string hostname = "";
        public string os = "";
        public string kernel = "";
        public string osArchitecture = "";
        public string manufacturer = "";
        public string makeModel = "";
        /// <summary>
        /// Counts and sizes such as ram, cores and count are strings, so the JSON must carry them
        /// as strings. A JSON number for a string field throws JsonException and fails the whole
        /// Parse.
        /// </summary>
        public string ram = "";
        public string collectionElapsedSeconds = "";
        /// <summary>
        /// Unlike MacComputer, this document has no software member, and that is the member
        /// MergeEngine uses to tell a Linux document from a macOS one.
        /// </summary>
        public LinuxResolvConf resolvConf = new LinuxResolvConf();
        public List<LinuxNic> nics = new List<LinuxNic>();
        public List<LinuxCpu> cpus = new List<LinuxCpu>();
        public List<LinuxPackage> packages = new List<LinuxPackage>();
        public List<LinuxMemoryBank> memoryBanks = new List<LinuxMemoryBank>();
        public List<LinuxMountPoint> mountPoints = new List<LinuxMountPoint>();
        public List<LinuxLastLogin> lastLogins = new List<LinuxLastLogin>();
        public List<ListeningPortLocal> listeningPortsLocal = new List<ListeningPortLocal>();
        public List<LinuxFirewall> firewalls = new List<LinuxFirewall>();
        public List<HipaaMedicalFile> hipaaMedicalFiles = new List<HipaaMedicalFile>();
        public List<HipaaMailFile> hipaaMailFiles = new List<HipaaMailFile>();
        public List<PanScanFile> panScanFiles = new List<PanScanFile>();
        public List<WebserverLog> webserverLogs = new List<WebserverLog>();
    }


    public class LinuxResolvConf
    {
        public string domain = "";
        public List<string> dnsServers = new List<string>();
        public List<string> searchDomains = new List<string>();
    }


    public class LinuxNic
    {
        public string ip = "";
    }


    public class LinuxCpu
    {
        public string name = "";
        public string cores = "";
    }


    public class LinuxPackage
    {
        public string name = "";
        public string version = "";
    }


    public class LinuxMemoryBank
    {
        public string slot = "";
        public string size = "";
    }


    public class LinuxMountPoint
    {
        public string device = "";
        public string path = "";
    }


    public class LinuxLastLogin
    {
        public string user = "";
        public string time = "";
    }


    public class ListeningPortLocal
    {
        public string port = "";
        public string protocol = "";
    }


    public class LinuxFirewall
    {
        public string name = "";
        public string status = "";
    }


    public class WebserverLog
    {
        public string server = "";
        public string path = "";
    }


    // A file in which the PAN scan found card numbers, with what it found (panFiles / panEntries).
    public class PanScanFile
    {
        public string filename = "";
        public string accessTime = "";
        public string createTime = "";
        public string modTime = "";
        public List<PanScanEntry> panEntries = new List<PanScanEntry>();
    }


    public class PanScanEntry
    {
        public string cardType = "";
        public string cardNumber = "";
        public string count = "";
    }
}
