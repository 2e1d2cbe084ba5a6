/*
 * The merge example: merges collection files (CDFs) into a network data file (NDF) and prints the
 * NDF's computers. Usage: MergeExample out.ndf DOMAIN a.cdf [b.cdf ...]
 * The NDF is created from the library's ndfSchema.sql when it does not exist yet. A Windows CDF is
 * a zip holding the collection database (.s3db); a Linux or macOS CDF is gzip-compressed JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NetworkDetectiveHelper.Merger;
using NetworkDetectiveHelper.Merger.linux;
using NetworkDetectiveHelper.Merger.macos;
using SQLiteHelper;
using Utility;


namespace MergeExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: MergeExample out.ndf DOMAIN a.cdf [b.cdf ...]");
                return 2;
            }
            string ndfFile = Path.GetFullPath(args[0]);
            bool isNew = !File.Exists(ndfFile);
            SQLiteDatabase ndf = new SQLiteDatabase($"Data Source={ndfFile};");
            string error = ndf.Open();
            if (error == "" && isNew)
            {
                // The run date is the NDF's: a merged computer without a last logon gets it.
                int rows = 0;
                error = ndf.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ndfSchema.sql")), ref rows);
                Dictionary<string, string> runDate = new Dictionary<string, string>() { { "property", "runDate" }, { "value", SqliteHelper.SQLiteDateTime(DateTime.Now) } };
                if (error == "") error = ndf.InsertRow("collectionDetails", runDate, ref rows);
            }
            if (error != "")
            {
                Console.WriteLine($"{ndfFile}: {error}");
                return 1;
            }

            int failed = 0;
            for (int i = 2; i < args.Length; i++)
            {
                error = Merge(ndf, args[1], Path.GetFullPath(args[i]), ndfFile + "." + Path.GetFileName(args[i]) + ".log");
                Console.WriteLine($"{args[i]}: {(error == "" ? "merged" : error)}");
                if (error != "") failed++;
            }

            DataTable dt = new DataTable();
            ndf.GetDataTable("select name, os, ipAddresses from computers order by id", ref dt);
            foreach (DataRow row in dt.Rows)
            {
                Console.WriteLine($"{row[0]} | {row[1]} | {row[2]}");
            }
            ndf.Close();
            return failed == 0 ? 0 : 1;
        }


        private static string Merge(SQLiteDatabase ndf, string domain, string cdfFile, string logFile)
        {
            string folder = Directory.CreateTempSubdirectory("merge").FullName;
            try
            {
                string dbFile = "";
                if (SqliteHelper.ExtractS3DB(cdfFile, folder, ref dbFile, true, 3000) == "")
                {
                    SQLiteDatabase cdf = SqliteHelper.OpenDatabase(Path.Combine(folder, dbFile));
                    if (cdf == null)
                    {
                        return "Cannot open the CDF database.";
                    }
                    string error = new MergeWorker(ndf, cdf, domain, logFile).DoWork();
                    cdf.Close();
                    return error;
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
            bool isMac = false;
            string json = MergeEngine.DecodeCdfForLinuxAndMac(cdfFile, ref isMac);
            if (json == "")
            {
                return "Invalid CDF file.";
            }
            if (isMac)
            {
                return new MergeWorker(ndf, MacParser.Parse(json), domain, logFile).DoWork();
            }
            return new MergeWorker(ndf, LinuxParser.Parse(json), domain, logFile).DoWork();
        }
    }
}
