/*
 * The merge library's public calls through MergeWorker (a Windows CDF database, a Linux computer, a
 * macOS computer, MergeCdfForExistingComputer with each kind of CDF file, CreateDomainIfNeeded),
 * then the rules they rest on: how an existing computer is matched, a secondary table the NDF
 * lacks, child rows re-keyed to the NDF's ids, the last logon from the run date, and a file that is
 * no CDF.
 */
using System;
using System.IO;
using NetworkDetectiveHelper.Merger;
using NetworkDetectiveHelper.Merger.linux;
using NetworkDetectiveHelper.Merger.macos;
using SQLiteHelper;
using Utility;
using Xunit;


namespace Tests.Merge
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder and
    /// empty NDF. Dispose closes the NDF before deleting the folder that holds it.
    /// </summary>
    public class MergeTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("mergetests").FullName;
        private readonly SQLiteDatabase _ndf;

        public MergeTests()
        {
            _ndf = MergeFiles.NewNdf(_dir);
        }

        public void Dispose()
        {
            _ndf.Close();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The merge log goes into the test's own folder and is deleted with it.
        /// </summary>
        private string Log => Path.Combine(_dir, "merge.log");

        private string Q(string sql) => MergeFiles.Scalar(_ndf, sql);

        private string MergeWindows(string serviceTag = "TAG1", string lastLogon = "", string extraSql = "")
        {
            SQLiteDatabase cdf = SqliteHelper.OpenDatabase(MergeFiles.NewWindowsCdf(_dir, serviceTag, lastLogon, extraSql));
            // DoWork returns "" on success; the tests compare that return to "" before checking
            // any rows.
            return new MergeWorker(_ndf, cdf, "CORP", Log).DoWork();
        }

        [Fact]
        public void DoWork_MergesWindowsCdfDatabase()
        {
            Assert.Equal("", MergeWindows());

            // The merge creates domain CORP as id 1 in the empty NDF and links PC1 to it.
            Assert.Equal("PC1|Windows 11|1", Q("select name || '|' || os || '|' || domainId from computers"));
            Assert.Equal("CORP", Q("select name from domains where id = 1"));
            Assert.Equal("135,445", Q("select group_concat(port) from listeningPortsLocal where computerId = 1"));
            // scanStats rows are counted by guid, since they are not tied to a computer id.
            Assert.Equal("2", Q("select count(*) from scanStats where guid = 'g1'"));
            Assert.Equal("2", Q("select count(*) from panEntries where computerId = 1"));
        }

        [Fact]
        public void DoWork_MergesLinuxComputer()
        {
            Assert.Equal("", new MergeWorker(_ndf, LinuxParser.Parse(MergeFiles.LinuxJson), "CORP", Log).DoWork());

            // Each '|' in the query output separates the name, OS, addresses, cpu count, core
            // count and last logon. The last logon is the run date because the Linux document
            // carries none.
            Assert.Equal("lnx1|Ubuntu 24.04|192.0.2.31, 192.0.2.32|2|6|" + MergeFiles.RunDate,
                Q("select name || '|' || os || '|' || ipAddresses || '|' || cpuCount || '|' || cpuCoreCount || '|' || lastLogon from computers"));
            Assert.Equal("bash,nginx", Q("select group_concat(name) from linuxPackages where computerId = 1"));
            Assert.Equal("VISA,MC", Q("select group_concat(e.cardType) from panEntries e join panFiles f on f.id = e.panFileId where f.computerId = 1"));
        }

        [Fact]
        public void DoWork_MergesMacComputer()
        {
            Assert.Equal("", new MergeWorker(_ndf, MacParser.Parse(MergeFiles.MacJson), "CORP", Log).DoWork());

            Assert.Equal("mac1|macOS 15.1|192.0.2.41, 192.0.2.42|16384|" + MergeFiles.RunDate,
                Q("select name || '|' || os || '|' || ipAddresses || '|' || ram || '|' || lastLogon from computers"));
            Assert.Equal("Safari,Mail", Q("select group_concat(name) from macOsApps where computerId = 1"));
            // An NDF encryption row is expected from the document's FileVault status.
            Assert.Equal("FileVault", Q("select encryptionType from encryptionDetected where computerId = 1"));
        }

        [Fact]
        public void DoWork_MatchesAMacAgainByANameWithAnApostrophe()
        {
            // Merging the same computer twice must leave a single row, so the second merge has to
            // find "Bob's Mac" by its name, apostrophe included.
            string json = MergeFiles.MacJson.Replace("mac1", "Bob's Mac");
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("", new MergeWorker(_ndf, MacParser.Parse(json), "CORP", Log).DoWork());
            }

            Assert.Equal("1|Bob's Mac", Q("select count(*) || '|' || max(name) from computers"));
        }

        [Theory]
        [InlineData("windows", "Windows 11", "listeningPortsLocal")]
        [InlineData("linux", "Ubuntu 24.04", "linuxPackages")]
        [InlineData("mac", "macOS 15.1", "macOsApps")]
        public void MergeCdfForExistingComputer_UpdatesThatComputerFromEachKindOfCdf(string kind, string os, string table)
        {
            // Computer 7 stands in the NDF under domain -1 as EXISTING. The merge must update that
            // row rather than add a new one.
            MergeFiles.Exec(_ndf, "INSERT INTO computers (id, domainId, name) VALUES (7, -1, 'EXISTING')");
            string cdf = Path.Combine(_dir, kind + ".cdf");
            // A Windows CDF is a zip that holds the .s3db database; Linux and macOS CDFs are
            // gzip-compressed JSON.
            if (kind == "windows") MergeFiles.Zip(MergeFiles.NewWindowsCdf(_dir), cdf);
            else MergeFiles.Gzip(kind == "mac" ? MergeFiles.MacJson : MergeFiles.LinuxJson, cdf);
            string mergeFolder = Directory.CreateDirectory(Path.Combine(_dir, "merge")).FullName;

            Assert.Equal("", new MergeWorker(_ndf).MergeCdfForExistingComputer(cdf, 7, mergeFolder, "", "CORP"));

            Assert.Equal("1|" + os + "|" + MergeFiles.RunDate, Q("select count(*) || '|' || max(os) || '|' || max(lastLogon) from computers where id = 7"));
            // Both secondary rows must be re-keyed to computer 7.
            Assert.Equal("2", Q($"select count(*) from {table} where computerId = 7"));
        }

        [Fact]
        public void CreateDomainIfNeeded_AddsTheDomainOnce()
        {
            MergeWorker worker = new MergeWorker(_ndf);

            Assert.Equal("", worker.CreateDomainIfNeeded("CORP"));
            // The second call differs only in case and must add nothing, so the domain name is
            // matched without regard to case.
            Assert.Equal("", worker.CreateDomainIfNeeded("corp"));

            Assert.Equal("1|CORP", Q("select count(*) || '|' || max(name) from domains"));
        }

        // The NDF holds one computer before the merge (domain CORP is id 1, OTHER id 2; localDomain corp.example).
        [Theory]
        [InlineData(1, "pc1", "", "", "TAG1", true)]                                         // name in the merge domain
        [InlineData(2, "PC1", "2024-01-02", "", "TAG1", true)]                               // name, local domain and install date
        [InlineData(-1, "OLD", "", "TAG1", "TAG1", true)]                                    // service tag, no domain
        [InlineData(-1, "OLD", "", "To be filled by O.E.M.", "To be filled by O.E.M.", false)] // such tags are ignored
        [InlineData(-1, "PC1", "", "", "TAG1", true)]                                        // name in no domain
        [InlineData(2, "PC1", "2020-01-01", "", "TAG1", false)]                              // name in another domain only
        public void DoWork_MatchesAnExistingComputer(int domainId, string name, string installDate, string serviceTag, string cdfServiceTag, bool matched)
        {
            // In the empty NDF the two domain rows take ids 1 (CORP) and 2 (OTHER), which is what
            // the domainId data refers to.
            MergeFiles.Exec(_ndf, "INSERT INTO domains (name) VALUES ('CORP'), ('OTHER');"
                + $"INSERT INTO computers (id, domainId, name, installDate, localDomain, serviceTag) VALUES (5, {domainId}, '{name}', '{installDate}', 'corp.example', '{serviceTag}')");

            Assert.Equal("", MergeWindows(cdfServiceTag));

            // A match leaves one computer; no match adds PC1 as a second computer.
            Assert.Equal(matched ? "1" : "2", Q("select count(*) from computers"));
            // Only a matched computer 5 gets the CDF's OS; otherwise its os stays NULL, which
            // ifnull turns into "".
            Assert.Equal(matched ? "Windows 11" : "", Q("select ifnull(os, '') from computers where id = 5"));
        }

        [Fact]
        public void DoWork_CreatesSecondaryTableThatTheNdfLacks()
        {
            // OTHER takes id 1, so the merged PC1 becomes computer 2 and the services rows must
            // move from computerId 1 to 2.
            MergeFiles.Exec(_ndf, "INSERT INTO computers (id, domainId, name) VALUES (1, -1, 'OTHER')");

            Assert.Equal("", MergeWindows(extraSql: "CREATE TABLE services (id INTEGER PRIMARY KEY, computerId INTEGER, name TEXT);"
                + "INSERT INTO services VALUES (1, 1, 'Spooler'), (2, 1, 'W32Time');"));

            Assert.Equal("2:Spooler,W32Time", Q("select computerId || ':' || group_concat(name) from services group by computerId"));
        }

        // The NDF holds a computer (id 1) with one row in each parent table, so that the merged rows' ids differ from the CDF's.
        [Theory]
        [InlineData("rsopComputer", "rsopUser", "rsopComputerId", "2")]
        [InlineData("rsopComputer", "rsopAccountData", "rsopComputerId", "2")]
        [InlineData("rsopComputer", "rsopPolicy", "parentId", "1")]
        [InlineData("rsopUser", "rsopNvp", "parentId", "1")]
        [InlineData("rsopPolicy", "rsopGpo", "rsopPolicyId", "1")]
        [InlineData("rsopGpo", "rsopNvp", "parentId", "1")]
        [InlineData("panFiles", "panEntries", "panFileId", "2")]
        [InlineData("gdprFiles", "gdprEntries", "gdprFileId", "2")]
        [InlineData("antiVirusProducts", "antiVirusProductKvps", "productId", "2")]
        [InlineData("antiSpywareProducts", "antiSpywareProductKvps", "productId", "2")]
        [InlineData("shares", "sharesFolderSecurity", "shareId", "2")]
        [InlineData("shares", "sharesTrustees", "shareId", "2")]
        public void DoWork_RekeysChildRowsToTheNdfIds(string parent, string child, string key, string count)
        {
            // The parent row with id 1 belongs to OTHER, so the CDF's parent row 1 needs a new id,
            // and its child rows must follow it.
            MergeFiles.Exec(_ndf, "INSERT INTO computers (id, domainId, name) VALUES (1, -1, 'OTHER');"
                + $"INSERT INTO {parent} (id, computerId) VALUES (1, 1);");

            Assert.Equal("", MergeWindows());

            // rsopNvp and rsopPolicy point to different parent tables through parentId, and the
            // type column tells which one: 'u' for rsopUser, 'g' for rsopGpo, 'c' for
            // rsopComputer. The CDF holds one row of each type, so the expected count for those
            // cases is 1.
            string type = parent == "rsopUser" ? "u" : parent == "rsopGpo" ? "g" : parent == "rsopComputer" && child == "rsopPolicy" ? "c" : "";
            Assert.Equal(count, Q($"select count(*) from {child} c join {parent} p on p.id = c.{key} where p.computerId = 2"
                + (type == "" ? "" : $" and c.type = '{type}'")));
        }

        [Theory]
        [InlineData("", MergeFiles.RunDate)]
        [InlineData("2025-02-03 04:05:06", "2025-02-03 04:05:06")]
        public void DoWork_TakesLastLogonFromTheRunDateWhenTheCdfHasNone(string cdfLastLogon, string expected)
        {
            Assert.Equal("", MergeWindows(lastLogon: cdfLastLogon));

            // An empty CDF last logon gives way to the run date; a set one is kept as it is.
            Assert.Equal(expected, Q("select lastLogon from computers"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MergeCdfForExistingComputer_RejectsAFileThatIsNoCdf(bool gzip)
        {
            string file = Path.Combine(_dir, "bad.cdf");
            // Both a gzip file with non-JSON content and plain text must be rejected with the same
            // message.
            if (gzip) MergeFiles.Gzip("not json", file);
            else File.WriteAllText(file, "not a cdf");

            Assert.Equal("Invalid CDF file.", new MergeWorker(_ndf).MergeCdfForExistingComputer(file, 1, _dir, "", "CORP"));
        }
    }
}
