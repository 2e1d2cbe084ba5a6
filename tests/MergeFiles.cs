/*
 * Builds the merge tests' files at run time in a folder of their own: an NDF from the library's
 * ndfSchema.sql, a Windows CDF database (a few tables of only the columns MergeWorker reads), the
 * .cdf zip holding it, and the gzip-compressed Linux and macOS documents.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utility;


namespace Tests.Merge
{
    /// <summary>
    /// Every helper that runs SQL passes the library's error string to Check. SQLiteDatabase
    /// returns "" on success, so any other text becomes an InvalidOperationException that fails the
    /// test at that step.
    /// </summary>
    public static class MergeFiles
    {
        /// <summary>
        /// The same run date goes into both the NDF and the Windows CDF. MergeTests expects it as a
        /// computer's lastLogon whenever the CDF gives none.
        /// </summary>
        public const string RunDate = "2025-06-07 08:09:10";

        // One computer PC1, with two rows or more in each secondary table and parent/child tables.
        public const string WindowsCdfSql = @"
CREATE TABLE computers (id INTEGER PRIMARY KEY, name TEXT, installDate TEXT, localDomain TEXT, serviceTag TEXT, os TEXT, lastLogon TEXT);
CREATE TABLE collectionDetails (id INTEGER PRIMARY KEY, property TEXT, value TEXT);
INSERT INTO collectionDetails (property, value) VALUES ('runDate', '" + RunDate + @"');
CREATE TABLE scanStats (id INTEGER PRIMARY KEY, guid TEXT, property TEXT, value TEXT);
INSERT INTO scanStats VALUES (1, 'g1', 'scanType', 'cdf'), (2, 'g1', 'elapsedSeconds', '9');
CREATE TABLE listeningPortsLocal (id INTEGER PRIMARY KEY, computerId INTEGER, port TEXT, protocol TEXT);
INSERT INTO listeningPortsLocal VALUES (1, 1, '135', 'TCP'), (2, 1, '445', 'TCP');
CREATE TABLE rsopComputer (id INTEGER PRIMARY KEY, computer TEXT, domain TEXT, collectedUtc TEXT);
INSERT INTO rsopComputer VALUES (1, 'PC1', 'CORP', '2025-06-07');
CREATE TABLE rsopAccountData (id INTEGER PRIMARY KEY, rsopComputerId INTEGER, sid TEXT, sidType TEXT, name TEXT);
INSERT INTO rsopAccountData VALUES (1, 1, 'S-1-5-21-1', 'user', 'alice'), (2, 1, 'S-1-5-21-2', 'user', 'bob');
CREATE TABLE rsopUser (id INTEGER PRIMARY KEY, rsopComputerId INTEGER, user TEXT);
INSERT INTO rsopUser VALUES (1, 1, 'alice'), (2, 1, 'bob');
CREATE TABLE rsopPolicy (id INTEGER PRIMARY KEY, rsopComputerId INTEGER, parentId INTEGER, type TEXT, name TEXT);
INSERT INTO rsopPolicy VALUES (1, 1, 1, 'c', 'Password Policy');
CREATE TABLE rsopGpo (id INTEGER PRIMARY KEY, rsopComputerId INTEGER, rsopPolicyId INTEGER, name TEXT);
INSERT INTO rsopGpo VALUES (1, 1, 1, 'Default Domain Policy');
CREATE TABLE rsopNvp (id INTEGER PRIMARY KEY, rsopComputerId INTEGER, parentId INTEGER, type TEXT, name TEXT, value TEXT);
INSERT INTO rsopNvp VALUES (1, 1, 1, 'c', 'cn', 'cv'), (2, 1, 1, 'u', 'un', 'uv'), (3, 1, 1, 'g', 'gn', 'gv');
CREATE TABLE panFiles (id INTEGER PRIMARY KEY, filename TEXT, accessTime TEXT, createdTime TEXT, modifiedTime TEXT);
INSERT INTO panFiles VALUES (1, 'cards.txt', 'a', 'c', 'm');
CREATE TABLE panEntries (id INTEGER PRIMARY KEY, panFileId INTEGER, cardType TEXT, cardNumber TEXT, count TEXT);
INSERT INTO panEntries VALUES (1, 1, 'VISA', '4111', '2'), (2, 1, 'MC', '5500', '1');
CREATE TABLE gdprFiles (id INTEGER PRIMARY KEY, filename TEXT, accessTime TEXT, createdTime TEXT, modifiedTime TEXT);
INSERT INTO gdprFiles VALUES (1, 'people.csv', 'a', 'c', 'm');
CREATE TABLE gdprEntries (id INTEGER PRIMARY KEY, gdprFileId INTEGER, country TEXT, triggerTerm TEXT, matchValue TEXT, offset TEXT);
INSERT INTO gdprEntries VALUES (1, 1, 'DE', 'IBAN', 'x', '10'), (2, 1, 'FR', 'IBAN', 'y', '20');
CREATE TABLE antiVirusProducts (id INTEGER PRIMARY KEY, name TEXT, type TEXT, isEnabled TEXT, upToDate TEXT, exePath TEXT);
INSERT INTO antiVirusProducts VALUES (1, 'AV', 'av', 'True', 'True', 'av.exe');
CREATE TABLE antiVirusProductKvps (id INTEGER PRIMARY KEY, productId INTEGER, key TEXT, val TEXT);
INSERT INTO antiVirusProductKvps VALUES (1, 1, 'k1', 'v1'), (2, 1, 'k2', 'v2');
CREATE TABLE antiSpywareProducts (id INTEGER PRIMARY KEY, name TEXT, type TEXT, isEnabled TEXT, upToDate TEXT, exePath TEXT);
INSERT INTO antiSpywareProducts VALUES (1, 'AS', 'as', 'True', 'True', 'as.exe');
CREATE TABLE antiSpywareProductKvps (id INTEGER PRIMARY KEY, productId INTEGER, key TEXT, val TEXT);
INSERT INTO antiSpywareProductKvps VALUES (1, 1, 'k1', 'v1'), (2, 1, 'k2', 'v2');
CREATE TABLE shares (id INTEGER PRIMARY KEY, name TEXT, path TEXT);
INSERT INTO shares VALUES (1, 'docs', 'C:\docs');
CREATE TABLE sharesFolderSecurity (id INTEGER PRIMARY KEY, shareId INTEGER, trustee TEXT, rights TEXT);
INSERT INTO sharesFolderSecurity VALUES (1, 1, 'Everyone', 'Read'), (2, 1, 'Admins', 'Full');
CREATE TABLE sharesTrustees (id INTEGER PRIMARY KEY, shareId INTEGER, trustee TEXT, rights TEXT);
INSERT INTO sharesTrustees VALUES (1, 1, 'Everyone', 'Read'), (2, 1, 'Admins', 'Full');";

        public const string LinuxJson = @"{""hostname"": ""lnx1.corp.example"", ""os"": ""Ubuntu 24.04"", ""ram"": ""8192"",
""nics"": [{""ip"": ""127.0.0.1""}, {""ip"": ""192.0.2.31""}, {""ip"": ""192.0.2.32""}],
""cpus"": [{""name"": ""Xeon"", ""cores"": ""4""}, {""name"": ""Xeon"", ""cores"": ""2""}],
""packages"": [{""name"": ""bash"", ""version"": ""5.2""}, {""name"": ""nginx"", ""version"": ""1.24""}],
""panScanFiles"": [{""filename"": ""cards.txt"", ""panEntries"": [{""cardType"": ""VISA""}, {""cardType"": ""MC""}]}]}";

        /// <summary>
        /// From this document MergeTests expects "16 GB" stored as a ram of 16384, and a
        /// fileVaultStatus of "on" stored as FileVault encryption.
        /// </summary>
        public const string MacJson = @"{""fileVaultStatus"": ""on"",
""software"": {""computerName"": ""mac1"", ""kernelVersion"": ""Darwin 24.1.0"", ""systemVersion"": ""macOS 15.1""},
""hardware"": {""modelName"": ""MacBook Air"", ""memory"": ""16 GB""},
""networkList"": [{""ipV4Addresses"": ""192.0.2.41""}, {""ipV4Addresses"": ""192.0.2.42""}],
""appList"": [{""name"": ""Safari"", ""version"": ""18.1""}, {""name"": ""Mail"", ""version"": ""16.0""}]}";

        /// <summary>
        /// Returns the database still open after the SQL has run; the caller is responsible for
        /// closing it.
        /// </summary>
        public static SQLiteDatabase Open(string file, string sql)
        {
            SQLiteDatabase db = new SQLiteDatabase($"Data Source={file};");
            Check(db.Open());
            Exec(db, sql);
            return db;
        }

        // A new NDF from the shipped schema, with its run date.
        public static SQLiteDatabase NewNdf(string folder)
        {
            // ndfSchema.sql is read from the test binaries' folder, so it has to be copied there
            // at build time.
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ndfSchema.sql"));
            // The schema and the runDate row run as one batch, so the new NDF already carries its
            // run date.
            return Open(Path.Combine(folder, "test.ndf"), schema + $"INSERT INTO collectionDetails (property, value) VALUES ('runDate', '{RunDate}');");
        }

        // The Windows CDF database PC1.s3db in folder; extraSql adds tables or rows.
        public static string NewWindowsCdf(string folder, string serviceTag = "TAG1", string lastLogon = "", string extraSql = "")
        {
            // The file name is always PC1.s3db, so each test calls this at most once per folder.
            string file = Path.Combine(folder, "PC1.s3db");
            // extraSql runs after the shared tables and before the computers row. The row is
            // computer 1, PC1, installed 2024-01-02 in corp.example, which are the values
            // DoWork_MatchesAnExistingComputer compares against.
            Open(file, WindowsCdfSql + extraSql
                + $"INSERT INTO computers VALUES (1, 'PC1', '2024-01-02', 'corp.example', '{serviceTag}', 'Windows 11', '{lastLogon}');").Close();
            return file;
        }

        public static string Zip(string s3db, string cdf)
        {
            // Create mode writes a new archive at the cdf path, and the entry is named by the file
            // name alone, with no folders.
            using (ZipArchive zip = ZipFile.Open(cdf, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(s3db, Path.GetFileName(s3db));
            }
            return cdf;
        }

        public static string Gzip(string text, string cdf)
        {
            // File.Create replaces any existing file. The inner using disposes the gzip stream
            // first, which writes its trailer before the file closes.
            using (FileStream file = File.Create(cdf))
            using (GZipStream gzip = new GZipStream(file, CompressionLevel.Fastest))
            {
                // Encoding.UTF8.GetBytes adds no byte order mark, so the compressed data starts
                // with the JSON's first character.
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return cdf;
        }

        public static void Exec(SQLiteDatabase db, string sql)
        {
            int rows = 0;
            // The count of affected rows is discarded; only the error string matters.
            Check(db.ExecuteNonQuery(sql, ref rows));
        }

        public static string Scalar(SQLiteDatabase db, string sql)
        {
            DataTable dt = new DataTable();
            Check(db.GetDataTable(sql, ref dt));
            // Returns null for no rows; otherwise it returns the first column of the first row as
            // text, where a database NULL becomes "".
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0].ToString();
        }

        private static void Check(string error)
        {
            if (error != "") throw new InvalidOperationException(error);
        }
    }
}
