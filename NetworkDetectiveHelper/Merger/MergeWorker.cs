/*
 * Merges one collected computer into the SQLite database held in _ndfDb. The source is either a
 * SQLite database in _cdfDb or a parsed Linux or macOS object, and DoWork picks the merge path by
 * which of these fields is set, after resolving _domainId and reading _runDate from the target.
 * Each path finds or inserts a computers row, then writes the source values onto that id, mostly
 * by deleting the computer's child rows and reinserting them with parent ids remapped to the new
 * rows. MergeCdfForExistingComputer instead opens a file itself and updates a given id. Progress
 * is appended to the text log at _logFile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Utility;
using SQLiteHelper;
using NetworkDetectiveHelper.Merger.hipaa;
using NetworkDetectiveHelper.Merger.linux;
using NetworkDetectiveHelper.Merger.macos;


namespace NetworkDetectiveHelper.Merger
{
    /// <summary>
    /// One instance carries the state of one merge: the two database handles, the parsed source
    /// object, the resolved domain id, the run date and the log path. The constructors, DoWork and
    /// MergeCdfForExistingComputer set these fields, and the update methods then read them. Because
    /// those methods take only the computer id, the fields must be filled before they run.
    /// </summary>
    public class MergeWorker
    {
        #region ==================== ATTRIBUTES ====================

        /// <summary>
        /// Target database. Every lookup, delete and insert of the merge goes here, and the update
        /// methods open their transactions on it; this class never closes it.
        /// </summary>
        protected SQLiteDatabase _ndfDb;
        /// <summary>
        /// Source database for the Windows path. A non-null value makes DoWork call MergeCdf, and
        /// the secondary-table methods read from it, so it must stay open until
        /// UpdateExistingComputerData returns. MergeCdf and MergeCdfForExistingComputer close it
        /// but leave the reference set.
        /// </summary>
        protected SQLiteDatabase _cdfDb;
        /// <summary>
        /// Domain id written into new computers rows and used in the first name lookup. -1 stands
        /// for no domain; any other value comes from MergeHelper.UpsertDomain.
        /// </summary>
        private int _domainId = -1;
        /// <summary>
        /// Path of the text log used by WriteLog. The single-argument constructor leaves it empty,
        /// and File.AppendAllText rejects an empty path, so with that constructor
        /// MergeCdfForExistingComputer must set it before anything is logged.
        /// </summary>
        private string _logFile = "";
        private string _mergeOption = "";
        /// <summary>
        /// Domain name from the caller. The string "-1" means no domain and skips the call to
        /// MergeHelper.UpsertDomain in DoWork.
        /// </summary>
        private string _mergeDomain = "";
        /// <summary>
        /// Parsed Linux source, set by its constructor or by MergeCdfForExistingComputer.
        /// UpdateExistingLinuxComputerData reads it as a field rather than taking it as a
        /// parameter.
        /// </summary>
        private LinuxComputer _linuxComputer = null;
        /// <summary>
        /// Parsed macOS source, read the same way by UpdateExistingMacOsComputerData. DoWork tests
        /// it before _linuxComputer.
        /// </summary>
        private MacComputer _macComputer = null;
        /// <summary>
        /// Value of the runDate property from the target's collectionDetails table. It is the
        /// lastLogon fallback when a computer has neither lastLogon nor lastLogonTimestamp; if it
        /// stays empty or doesn't parse, the fallback written is DateTime.MinValue.
        /// </summary>
        private string _runDate = "";
        Dictionary<string, int> _domainMapping = new Dictionary<string, int>();

        #endregion ==================== ATTRIBUTES ====================


        #region ==================== CONSTRUCTOR ====================

        /// <summary>
        /// Target-only instance for MergeCdfForExistingComputer, which opens or parses the source
        /// and sets the log path itself. With this constructor _logFile is empty, so DoWork's first
        /// write to the log throws and DoWork returns that exception's message.
        /// </summary>
        public MergeWorker(SQLiteDatabase ndfDb)
        {
            _ndfDb = ndfDb;
        }


        /// <summary>
        /// Windows path: cdfDb must already be open. DoWork then merges it through MergeCdf, which
        /// closes it when done.
        /// </summary>
        public MergeWorker(SQLiteDatabase ndfDb,SQLiteDatabase cdfDb, string mergeDomain, string logFile)
        {
            _ndfDb = ndfDb;
            _cdfDb = cdfDb;            
            _logFile = logFile;
            _mergeDomain = mergeDomain;
        }


        /// <summary>
        /// Linux path: DoWork finds _cdfDb null and _linuxComputer set, and calls
        /// MergeLinuxCdfFile.
        /// </summary>
        public MergeWorker(SQLiteDatabase ndfDb, LinuxComputer linuxComputer,string mergeDomain, string logFile)
        {
            _ndfDb = ndfDb;
            _linuxComputer = linuxComputer;
            _logFile = logFile;
            _mergeDomain = mergeDomain;
        }


        /// <summary>
        /// macOS path: DoWork finds _macComputer set and calls MergeMacOsCdfFile.
        /// </summary>
        public MergeWorker(SQLiteDatabase ndfDb, MacComputer macComputer, string mergeDomain, string logFile)
        {
            _ndfDb = ndfDb;
            _macComputer = macComputer;
            _logFile = logFile;
            _mergeDomain = mergeDomain;
        }

        #endregion ==================== CONSTRUCTOR ====================


        #region ==================== PRIVATE FUNCTIONS ====================

        /// <summary>
        /// Appends one line, prefixed with the local time, to _logFile; File.AppendAllText creates
        /// the file if it does not exist. File system exceptions are not caught here, so each
        /// caller's try block decides what a logging failure does.
        /// </summary>
        protected void WriteLog(string msg)
        {
            File.AppendAllText(_logFile, $"{DateTime.Now}: {msg}{Environment.NewLine}");
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each single quote: it's
        /// becomes it''s. Null becomes an empty string, so the literal is '' rather than the text
        /// null.
        /// </summary>
        private static string SqlReady(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Wraps a column or table name in double quotes and doubles any double quote inside it, so
        /// a name such as a"b becomes "a""b". Null gives an empty quoted name.
        /// </summary>
        private static string SqlIdentifier(string name)
        {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Merges one CDF file into an existing computer row instead of searching for a match. The
        /// log is recreated in mergeFolder, then the first two bytes pick the format. The Windows
        /// form is extracted to a .s3db file, opened, and its first computers row copied onto
        /// computerId; any other content is decoded to JSON and parsed as macOS or Linux. It
        /// returns "" on success or an error message, and on every path removes .s3db files from
        /// mergeFolder before returning.
        /// </summary>
        public string MergeCdfForExistingComputer(
            string cdfPath,
            int computerId,
            string mergeFolder,
            string mergeOption,
            string mergeDomain)
        {
            string error = "";
            // Errors inside the merge are caught by the inner catch. This outer try covers the
            // final log writes, so if those throw, the .s3db cleanup and the return of error below
            // still run.
            try
            {
                try
                {
                    FileInfo info = new FileInfo(cdfPath);
                    string cdfFile = info.Name;
                    // The log sits in mergeFolder, named after the CDF: a path ending in pc1.cdf
                    // gives mergeFolder/pc1.txt. WriteAllText then starts it fresh, replacing an
                    // older log of the same name.
                    _logFile = Path.Combine(mergeFolder, cdfFile.Replace(".cdf", ".txt"));
                    File.WriteAllText(_logFile, $"{DateTime.Now}: Start of merge.{Environment.NewLine}");
                    WriteLog($"{DateTime.Now}: CDF: {cdfFile}");

                    // Only the first two bytes are kept. A file shorter than two bytes makes the
                    // index on the next line throw, and the inner catch returns that exception's
                    // message.
                    byte[] bytesToRead = File.ReadAllBytes(cdfPath).Take(2).ToArray();
                    // These two byte values select the Windows form; every other file goes to the
                    // Linux and macOS decoder.
                    if (bytesToRead[0] == 0x50 && bytesToRead[1] == 0x4B)
                    {
                        WriteLog($"{DateTime.Now}: CDF Type: Windows");
                        DataTable dt = new DataTable();


                        #region WINDOWS CDF



                        // Deletes .s3db files already in mergeFolder before extraction; the same
                        // cleanup runs again at the end of the method.
                        MyUtility.RemoveFilesWithExtension(mergeFolder, new List<string>() { ".s3db" }, 2000);


                        string dbFile = "";

                        WriteLog($"{DateTime.Now}: Extracting db file...");
                        // ExtractS3DB writes the database into mergeFolder and sets dbFile to its
                        // name. dbFile stays empty when nothing is extracted, which the next line
                        // treats as failure.
                        SqliteHelper.ExtractS3DB(cdfPath, mergeFolder, ref dbFile, true, 3000);
                        if (dbFile != "")
                        {
                            Thread.Sleep(2000);
                            WriteLog($"{DateTime.Now}: Opening db file...");
                            // dbFile holds only a file name here, so it is joined with mergeFolder
                            // before opening.
                            dbFile = Path.Combine(mergeFolder, dbFile);
                            // OpenDatabase returning null is only logged; error stays empty, so
                            // the method still returns "" in that case.
                            _cdfDb = SqliteHelper.OpenDatabase(dbFile);
                            if (_cdfDb != null)
                            {
                                string runDate = "";
                                // On this path the run date comes from the source database, not
                                // from the target as in DoWork. It is passed straight to
                                // UpdateExistingComputerData rather than stored in _runDate.
                                _cdfDb.GetStringFromDatabase("collectionDetails", "value", "property = 'runDate'", ref runDate);
                                string err = _cdfDb.GetDataTable("select * from computers", ref dt);
                                // Only the first source computers row is used. If that table is
                                // empty, Rows[0] throws and the inner catch returns the message.
                                // UpdateExistingComputerData itself logs and returns when
                                // computerId has no row in the target.
                                UpdateExistingComputerData(computerId, dt.Rows[0], runDate);
                                if (_cdfDb != null)
                                {
                                    _cdfDb.Close();
                                }
                            }
                            else
                            {
                                WriteLog($"{DateTime.Now}: Failed to open {dbFile}");
                            }
                        }
                        else
                        {
                            WriteLog($"{DateTime.Now}: Failed to extract {cdfPath}");
                        }

                        #endregion WINDOWS CDF
                    }
                    else
                    {
                        bool isMac = false;
                        // DecodeCdfForLinuxAndMac returns the JSON text and sets isMac; an empty
                        // result is treated as a file that is not a valid CDF.
                        string json = MergeEngine.DecodeCdfForLinuxAndMac(cdfPath, ref isMac);
                        if (json != "")
                        {
                            // The Linux and macOS update methods read _runDate for the lastLogon
                            // fallback, so it is loaded from the target here, before they run.
                            _ndfDb.GetStringFromDatabase("collectionDetails", "value", "property = 'runDate'", ref _runDate);
                            if (isMac)
                            {
                                WriteLog($"{DateTime.Now}: CDF Type: MacOS");
                                // The parsed object goes into the field because
                                // UpdateExistingMacOsComputerData reads it from there.
                                _macComputer = MacParser.Parse(json);
                                UpdateExistingMacOsComputerData(computerId);
                            }
                            else
                            {
                                WriteLog($"{DateTime.Now}: CDF Type: Linux");
                                // Same for Linux: UpdateExistingLinuxComputerData reads
                                // _linuxComputer.
                                _linuxComputer = LinuxParser.Parse(json);
                                UpdateExistingLinuxComputerData(computerId);
                            }
                        }
                        else
                        {
                            error = "Invalid CDF file.";
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including one from parsing or from the update methods, ends
                    // the merge, and its message becomes the return value.
                    error = e.Message;
                }
                finally
                {
                    // Closes the source database on every exit from the inner try, whether it was
                    // opened above or passed to a constructor.
                    if (_cdfDb != null) _cdfDb.Close();
                }
                if (error != "") WriteLog($"{DateTime.Now}: ERROR: {error}");
                WriteLog($"{DateTime.Now}: End of merge.");
            }
            catch
            {
            }

            // Removes the extracted .s3db files once the source database has been closed.
            MyUtility.RemoveFilesWithExtension(mergeFolder, new List<string>() { ".s3db" });

            // An empty string means the merge ran without a recorded error.
            return error;
        }



        #endregion ==================== PRIVATE FUNCTIONS ====================


        #region ==================== PUBLIC FUNCTIONS ====================


        /// <summary>
        /// Resolves mergeDomain into _domainId without running a merge. "-1" sets _domainId to -1
        /// with no database call. Any other value goes to MergeHelper.UpsertDomain, which fills
        /// _domainId, and its message must contain "created" or "already" to count as success.
        /// MergeCdf reads _domainId, so callers that use MergeCdf directly need this first; DoWork
        /// repeats the same logic itself. Returns "" on success or an error text.
        /// </summary>
        public string CreateDomainIfNeeded(string mergeDomain)
        {
            string error = "";
            try
            {
                if (mergeDomain == "-1")
                {
                    _domainId = -1;
                }
                else
                {
                    string msg = MergeHelper.UpsertDomain(_ndfDb, mergeDomain, ref _domainId);
                    // Success is judged from the wording of the message only: "created" covers a
                    // new domain and "already" an existing one; any other text returns an error.
                    if (!msg.Contains("created") && !msg.Contains("already"))
                    {
                        error = "Failed to create domain.";
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }


            return error;


        }


        /// <summary>
        /// Runs a merge for an instance built with a source. It recreates the log, resolves
        /// _domainId from _mergeDomain and loads _runDate from the target. It then calls the merge
        /// method for whichever source field is set. It returns "" on success or an error message;
        /// exceptions are caught and returned as their message.
        /// </summary>
        public string DoWork()
        {
            string error = "";
            try
            {
                #region INIT

                // Recreates the log so each run starts with an empty file.
                File.WriteAllText(_logFile, $"{DateTime.Now}: Start of merge.{Environment.NewLine}");

                WriteLog($"Merge Domain: {_mergeDomain}");

                // Same domain rule as CreateDomainIfNeeded, but a failure here stops the run
                // before any source data is read.
                if (_mergeDomain == "-1")
                {
                    _domainId = -1;
                }
                else
                {
                    string msg = MergeHelper.UpsertDomain(_ndfDb, _mergeDomain, ref _domainId);
                    if (!msg.Contains("created") && !msg.Contains("already"))
                    {
                        WriteLog("Failed to create domain.");
                        return "Failed to create domain.";
                    }
                    // The UpsertDomain message is logged only after it has passed the
                    // created/already check.
                    WriteLog(msg);
                }

                WriteLog($"Domain ID: {_domainId}");


                // _runDate must be loaded before the merge methods run, since they use it as the
                // lastLogon fallback.
                _ndfDb.GetStringFromDatabase("collectionDetails", "value", "property = 'runDate'", ref _runDate);

                #endregion INIT

                // The source type is chosen by which field is non-null, checked in this order:
                // database, then macOS, then Linux.
                if (_cdfDb != null)
                {
                    WriteLog("Merging cdf...");
                    error = MergeCdf();
                    WriteLog("Done.");
                }
                else if (_macComputer != null)
                {
                    WriteLog("Merging MAC cdf...");
                    error = MergeMacOsCdfFile();
                    WriteLog("Done.");
                }
                else if (_linuxComputer != null)
                {
                    WriteLog("Merging Linux cdf...");
                    error = MergeLinuxCdfFile();
                    WriteLog("Done.");
                }
                else
                {
                    // With no source set, only this line is logged; error is still empty, so the
                    // caller receives "" here.
                    WriteLog("Invalid CDF type.");
                }


            }
            catch (Exception e)
            {
                error = e.Message;
            }
            return error;
        }


        /// <summary>
        /// Merges the Windows source held in _cdfDb. The first source computers row is matched
        /// against target computers in four checks that stop at the first hit: same name in
        /// _domainId; same name, installDate and localDomain in any domain; same serviceTag in no
        /// domain; same name in no domain. Without a match a new computers row is created, and then
        /// UpdateExistingComputerData copies the data. _cdfDb is closed in the finally block, so
        /// another merge needs a newly opened source.
        /// </summary>
        public string MergeCdf()
        {

            try
            {
                #region FIND CDF COMPUTER NAME
                DataTable dt = new DataTable();

                // Only row 0 of the source computers table is used from here on; an empty table
                // ends the merge with an error.
                string err = _cdfDb.GetDataTable("select * from computers", ref dt);
                if (dt.Rows.Count < 1)
                {
                    WriteLog("Computer not found in cdf.");
                    return "Computer not found in cdf.";
                }
                string cdfComputerName = SqliteHelper.GetStringFromDataRow(dt.Rows[0], "name", true);
                // The raw name is kept for logging and for the inserted row, while this
                // quote-doubled copy goes into the LIKE conditions.
                string sqlComputerName = cdfComputerName.Replace ("'", "''");
                WriteLog($"Computer Name: {cdfComputerName}");
                #endregion FIND CDF COMPUTER NAME


                #region CHECK IF COMPUTER DOES NOT ALREADY EXIST

                WriteLog("Checking if computer name already exists in wanted domain...");

                // computerId keeps -1 until a lookup parses an id or a new row is inserted; exists
                // records whether any check matched.
                int computerId = -1;
                string id = "";
                bool exists = false;

                // check if computer name already exists in specified domain (-1 can have multiple matches for the same computer name)
                _ndfDb.GetStringFromDatabase("computers", "id", $"domainId = {_domainId} AND name like '{sqlComputerName}'", ref id);
                // id stays empty when no row matches. An id that doesn't parse as int leaves
                // exists false and moves on to the next check. LIKE without wildcards compares
                // ASCII letters case-insensitively in SQLite, so SRV01 matches srv01.
                if (id != "")
                {
                    if (int.TryParse(id, out computerId))
                    {
                        WriteLog($"Matched on computer name in domain.");
                        exists = true;
                    }
                }

                // check if matches on name,localDomain,installDate
                if (!exists)
                {
                    WriteLog($"Checking if computer already exists by matching name, local domain, and install date...");
                    // These values are read straight from the row and quote-doubled. A column
                    // absent from the source table throws here, and MergeCdf's catch then returns
                    // the exception message.
                    string name = dt.Rows[0]["name"].ToString().Replace("'", "''");
                    string installDate = dt.Rows[0]["installDate"].ToString().Replace("'", "''");
                    string localDomain = dt.Rows[0]["localDomain"].ToString().Replace("'", "''");

                    // Both name and installDate must be non-empty for this check. localDomain may
                    // be empty, in which case LIKE '' matches only target rows whose localDomain
                    // is an empty string.
                    if (name != "" && installDate != "")
                    {
                        // This check ignores the domain, so it can attach the source to a computer
                        // already stored under another domain id.
                        _ndfDb.GetStringFromDatabase("computers", "id", $"name like '{sqlComputerName}' and name like '{name}' and installDate like '{installDate}' and localDomain like '{localDomain}'", ref id);
                        if (id != "")
                        {
                            if (int.TryParse(id, out computerId))
                            {
                                WriteLog($"Matched on name, localDomain, and installDate.");
                                int row = -1;
                                exists = true;
                                // A computer matched this way has its scanRecordId set to -1, the
                                // same value a newly created row gets.
                                _ndfDb.ExecuteNonQuery($"update computers set scanRecordId = -1 where id = {computerId}", ref row);
                            }
                        }
                    }
                }

                // check if matches on serviceTag
                if (!exists)
                {
                    WriteLog($"Checking if computer already exists by service tag...");
                    string serviceTag = dt.Rows[0]["serviceTag"].ToString().Replace("'", "''");
                    // An empty service tag is skipped, as is one containing "filled" in any letter
                    // case, so a placeholder tag such as To be filled is not used for matching.
                    if (serviceTag != "" && !serviceTag.ToLower().Contains("filled"))
                    {
                        // Only computers without a domain (domainId -1) are matched by service
                        // tag.
                        _ndfDb.GetStringFromDatabase("computers", "id", $"serviceTag like '{serviceTag}' and domainId = -1", ref id);
                        if (id != "")
                        {
                            if (int.TryParse(id, out computerId))
                            {
                                WriteLog($"Matched on serviceTag.");
                                exists = true;
                            }
                        }
                    }
                }

                // check if matches on name for no domain
                if (!exists)
                {
                    WriteLog($"Checking if computer already exists by name without an existing domain...");
                    // Last check: the plain name among computers without a domain. When _domainId
                    // is already -1 this repeats the first check. On a match, scanRecordId is
                    // again set to -1.
                    _ndfDb.GetStringFromDatabase("computers", "id", $"name like '{sqlComputerName}' and domainId = -1", ref id);
                    if (id != "")
                    {
                        if (int.TryParse(id, out computerId))
                        {
                            WriteLog($"Matched on computer name in no domain.");
                            int row = -1;
                            exists = true;
                            _ndfDb.ExecuteNonQuery($"update computers set scanRecordId = -1 where id = {computerId}", ref row);
                        }
                    }
                }


                // finally add the computer if it really does not exist
                if (exists)
                {
                    WriteLog($"Computer already exists.");
                }
                else
                {
                    // A new row gets only domainId, scanRecordId -1 and the raw name;
                    // UpdateExistingComputerData fills all other columns.
                    WriteLog($"Computer does not exist, creating entry...");
                    int rowsAffected = -1;
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("domainId", $"{_domainId}");
                    fields.Add("scanRecordId", "-1");
                    fields.Add("name", cdfComputerName);

                    // InsertRow returns an error text, with "" meaning success.
                    err = _ndfDb.InsertRow("computers", fields, ref rowsAffected);
                    if (err != "")
                    {
                        WriteLog("Failed to create new computer entry in ndf. " + err);
                        return "Failed to create new computer entry in ndf. " + err;
                    }
                    // GetLastInsertedRowId reads the id of the row just inserted on this
                    // connection, so nothing may be inserted in between. If computerId is still -1
                    // afterwards, no id was obtained.
                    _ndfDb.GetLastInsertedRowId(ref computerId);
                    if (computerId == -1)
                    {
                        WriteLog("Failed to create new computer entry in ndf. Unknown reason.");
                        return "Failed to create new computer entry in ndf. Unknown reason.";
                    }
                    WriteLog($"Entry created.");
                }

                #endregion CHECK IF COMPUTER DOES NOT ALREADY EXIST


                // DoWork loads _runDate. If MergeCdf is called without DoWork, _runDate is empty
                // and the lastLogon fallback becomes DateTime.MinValue.
                UpdateExistingComputerData(computerId, dt.Rows[0], _runDate);

                return "";
            }
            catch (Exception e)
            {
                // The full exception goes to the log; only its message is returned.
                WriteLog(e.ToString());
                return e.Message;
            }
            finally
            {
                // Runs on every exit, including the early error returns above, so the source
                // database is closed when MergeCdf ends.
                _cdfDb.Close();
            }
        }


        /// <summary>
        /// Copies a source computers row onto target row computerId, then merges the child data,
        /// all inside one transaction on the target. A source column is written only when it is not
        /// id, domainId, scanRecordId or discovery_ips_id, is non-empty, and differs as text from
        /// the target value, so an empty source value never erases target data. If a later step
        /// throws, the error is logged and rethrown, and the transaction is disposed without
        /// CommitTransaction.
        /// </summary>
        protected virtual void UpdateExistingComputerData(int computerId, DataRow cdfRow, string runDate)
        {
            WriteLog("Updating computer tables...");
            DataTable dt = new DataTable();
            // The target row is loaded once for the comparisons below. It must exist exactly once;
            // otherwise the method logs and returns without changing anything.
            string err = _ndfDb.GetDataTable($"select * from computers where id = {computerId}", ref dt);

            if (err != "")
            {
                WriteLog("Failed to update table. " + err);
                return;
            }
            if (dt.Rows.Count != 1)
            {
                WriteLog("Failed to update table. Unknown reason.");
                return;
            }


            using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
            {
                try
                {
                    DataRow computerRow = dt.Rows[0];
                    int rowsAffected = -1;

                    // update computer table values
                    foreach (DataColumn column in cdfRow.Table.Columns)
                    {
                        try
                        {
                            // These columns hold ids of the target database, so the target row
                            // keeps its own values for them.
                            if (column.ColumnName == "id" ||
                            column.ColumnName == "domainId" ||
                            column.ColumnName == "scanRecordId" ||
                            column.ColumnName == "discovery_ips_id"
                            )
                            {
                                continue;
                            }
                            string cdfVal = SqliteHelper.GetStringFromDataRow(cdfRow, column.ColumnName, true);
                            if (String.IsNullOrEmpty(cdfVal))
                            {
                                continue;
                            }
                            string ndfVal = SqliteHelper.GetStringFromDataRow(computerRow, column.ColumnName, true);

                            // Values are compared as strings. For example, caption "X" in both
                            // rows causes no update, while "X" against an empty target value
                            // writes "X".
                            if (cdfVal == ndfVal)
                            {
                                continue;
                            }

                            // Each differing column is updated by its own statement. Example: for
                            // column caption with source value it's and computerId 7, the SQL is
                            // update computers set "caption" = 'it''s' where id = 7.
                            err = _ndfDb.ExecuteNonQuery($"update computers set {SqlIdentifier(column.ColumnName)} = '{SqlReady(cdfVal)}' where id = {computerId}", ref rowsAffected);
                        }
                        catch (Exception e)
                        {
                            // A failure on one column is logged, and the loop moves to the next
                            // column.
                            WriteLog(e.ToString());
                        }
                    }


                    // These read from _cdfDb, which is still open here because MergeCdf closes it
                    // only after this method returns.
                    UpdateComputerSecondaryTables(computerId);
                    UpdateScanStatsTables();


                    // if no last login is found, add the collections rundate as last login (client was online)
                    dt = new DataTable();
                    // Reloaded after the column updates above, so a lastLogon copied from the
                    // source counts.
                    _ndfDb.GetDataTable($"select lastLogon, lastLogonTimestamp from computers where id = {computerId}", ref dt);
                    if (dt.Rows.Count == 1)
                    {
                        string lastLogon = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 0, true);
                        string timestamp = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 1, true);
                        if(lastLogon == "" && timestamp == "")
                        {
                            DateTime dtTemp = new DateTime();
                            // If runDate does not parse, dtTemp becomes DateTime.MinValue and that
                            // value is written.
                            DateTime.TryParse(runDate, out dtTemp);
                            string err2 = _ndfDb.ExecuteNonQuery($"update computers set lastLogon = '{SqliteHelper.SQLiteDateTime(dtTemp)}' where id = {computerId}", ref rowsAffected);
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteLog("Failed to update computer tables. " + e.Message);
                    // Rethrowing skips CommitTransaction; the using block then disposes the
                    // transaction uncommitted.
                    throw;
                }
                // Committed only when every step above completed without an exception reaching
                // this catch.
                _ndfDb.CommitTransaction(transaction);
            }

        }


        /// <summary>
        /// Sends every source table that has a computerId column through the generic copy, except
        /// tables whose names start with pan, anti or share. Those have child tables linked by
        /// their own ids, and dedicated methods below merge them and remap those ids. The prefix
        /// test also excludes the child tables themselves, such as sharesTrustees and
        /// antiVirusProductKvps.
        /// </summary>
        protected virtual void UpdateComputerSecondaryTables(int computerId)
        {
            List<string> tableNames = new List<string>();
            _cdfDb.GetTableNamesWithColumnName(ref tableNames, "computerId");
            foreach (string tableCdf in tableNames)
            {
                // Tables starting with gdpr or rsop are not excluded here. Any of them that has a
                // computerId column is copied generically and then replaced, because
                // UpdateGdprData and UpdateRsopData delete this computer's rows in those tables
                // before inserting their own.
                if (tableCdf.StartsWith("pan") || tableCdf.StartsWith("anti") || tableCdf.StartsWith("share"))
                {
                    continue;
                }
                WriteLog($"Merging {tableCdf} table...");
                
                UpdateComputerSecondaryTable(tableCdf, computerId);
            }
            // The dedicated merges run after the generic copies. Of them, only UpdateRsopData
            // rethrows, so only an RSOP failure aborts the enclosing transaction in
            // UpdateExistingComputerData.
            UpdateComputerShares(computerId);
            UpdateAntiData(computerId, "antiSpywareProducts", "antiSpywareProductKvps");
            UpdateAntiData(computerId, "antiVirusProducts", "antiVirusProductKvps");
            UpdatePanData(computerId);
            UpdateGdprData(computerId);
            UpdateRsopData(computerId);
        }


        /// <summary>
        /// Rebuilds the RSOP tree for the computer. The computer's rows in the six rsop tables are
        /// deleted. Each source rsopComputer row is then inserted, followed by its account data,
        /// users and settings, with parent ids replaced by the new target ids. Example: source
        /// rsopComputer 3 inserted as target 41 makes its rsopUser and rsopAccountData rows carry
        /// rsopComputerId 41. Errors are logged and rethrown.
        /// </summary>
        protected virtual void UpdateRsopData(int computerId)
        {
            try
            {
                WriteLog($"Merging RSOP tables...");
                int rowsAffected = 0;
                // The deletes run before the transaction below is opened.
                _ndfDb.ExecuteNonQuery($"delete from rsopComputer where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from rsopUser where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from rsopNvp where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from rsopPolicy where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from rsopGpo where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from rsopAccountData where computerId = {computerId}", ref rowsAffected);

                DataTable dt = new DataTable();
                _cdfDb.GetDataTable($"select * from rsopComputer", ref dt);
                // One command is shared by all inserts of the tree, and they are committed
                // together at the end.
                using (SQLiteCommand cmd = _ndfDb.GetCommand())
                {
                    using (SQLiteTransaction itransaction = _ndfDb.GetTransaction())
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // The source id is kept to find this row's children in the source.
                            int rsopComputerIdCdf = SqliteHelper.GetIntFromDataRow(row, "id");
                            Dictionary<string, string> fields = new Dictionary<string, string>();
                            fields.Add("computerId", $"{computerId}");
                            fields.Add("computer", SqliteHelper.GetStringFromDataRow(row, "computer", true));
                            fields.Add("domain", SqliteHelper.GetStringFromDataRow(row, "domain", true));
                            fields.Add("collectedUtc", SqliteHelper.GetStringFromDataRow(row, "collectedUtc", true));
                            _ndfDb.InsertRow("rsopComputer", fields, cmd);
                            int rsopComputerIdNdf = 0;
                            // Read immediately after the insert and before any child insert, since
                            // it returns the newest row id.
                            _ndfDb.GetLastInsertedRowId(ref rsopComputerIdNdf);

                            DataTable dt2 = new DataTable();
                            _cdfDb.GetDataTable($"select * from rsopAccountData where rsopComputerId = {rsopComputerIdCdf}", ref dt2);
                            foreach (DataRow row2 in dt2.Rows)
                            {
                                Dictionary<string, string> fields2 = new Dictionary<string, string>();
                                fields2.Add("computerId", $"{computerId}");
                                fields2.Add("rsopComputerId", $"{rsopComputerIdNdf}");
                                fields2.Add("sid", SqliteHelper.GetStringFromDataRow(row2, "sid", true));
                                fields2.Add("sidType", SqliteHelper.GetStringFromDataRow(row2, "sidType", true));
                                fields2.Add("name", SqliteHelper.GetStringFromDataRow(row2, "name", true));
                                _ndfDb.InsertRow("rsopAccountData", fields2, cmd);
                            }

                            // computer nvps
                            RsopSettingsToDatabase(cmd, _ndfDb, _cdfDb, computerId, rsopComputerIdNdf, rsopComputerIdCdf, rsopComputerIdCdf, rsopComputerIdNdf, "c");
                            // dt2 is cleared and reused for the rsopUser rows of the same source
                            // rsopComputer.
                            dt2.Clear();
                            _cdfDb.GetDataTable($"select * from rsopUser where rsopComputerId = {rsopComputerIdCdf}", ref dt2);
                            foreach (DataRow row2 in dt2.Rows)
                            {
                                // Source user id, used as the parent id when looking up this
                                // user's settings.
                                int rsopUserIdCdf = SqliteHelper.GetIntFromDataRow(row2, "id");
                                Dictionary<string, string> fields2 = new Dictionary<string, string>();
                                fields2.Add("computerId", $"{computerId}");
                                fields2.Add("rsopComputerId", $"{rsopComputerIdNdf}");
                                fields2.Add("user", SqliteHelper.GetStringFromDataRow(row2, "user", true));
                                _ndfDb.InsertRow("rsopUser", fields2, cmd);
                                int rsopUserIdNdf = 0;
                                // New target user id; the user-level settings below point to it as
                                // parentId.
                                _ndfDb.GetLastInsertedRowId(ref rsopUserIdNdf);
                                // user nvps
                                RsopSettingsToDatabase(cmd, _ndfDb, _cdfDb, computerId, rsopComputerIdNdf, rsopComputerIdCdf, rsopUserIdCdf, rsopUserIdNdf, "u");
                            }
                        }
                        // Commits once all rsopComputer rows and their trees are inserted.
                        _ndfDb.CommitTransaction(itransaction);
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("Failed to merge RSOP tables. " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Copies one settings node of the RSOP tree. The rsopNvp and rsopPolicy rows of the given
        /// type whose parentId is cdfParentId are inserted with parentId set to ndfParentId. Type
        /// "c" uses the rsopComputer id as parent, and type "u" uses a rsopUser id. Each policy's
        /// rsopGpo rows are copied under the new policy id, and each of those rows' rsopNvp rows of
        /// type "g" under the new rsopGpo id. Example: policy 5 becomes 90 and its rsopGpo 12
        /// becomes 130, so settings with parentId 12 get 130.
        /// </summary>
        protected virtual void RsopSettingsToDatabase(SQLiteCommand cmd, SQLiteDatabase ndfDb, SQLiteDatabase cdfDb, int computerId, int ndfRsopComputerId, int cdfRsopComputerId, int cdfParentId, int ndfParentId, string type)
        {
            DataTable dt = new DataTable();
            _cdfDb.GetDataTable($"select * from rsopNvp where rsopComputerId = {cdfRsopComputerId} and type = '{type}' and parentId = {cdfParentId}", ref dt);
            foreach (DataRow row in dt.Rows)
            {
                Dictionary<string, string> fields = new Dictionary<string, string>();
                fields.Add("computerId", $"{computerId}");
                fields.Add("rsopComputerId", $"{ndfRsopComputerId}");
                fields.Add("parentId", $"{ndfParentId}");
                fields.Add("type", SqliteHelper.GetStringFromDataRow(row, "type", true));
                fields.Add("name", SqliteHelper.GetStringFromDataRow(row, "name", true));
                fields.Add("value", SqliteHelper.GetStringFromDataRow(row, "value", true));
                _ndfDb.InsertRow("rsopNvp", fields, cmd);
            }
            // dt is cleared so it can be reused for the rsopPolicy query.
            dt.Clear();


            _cdfDb.GetDataTable($"select * from rsopPolicy where rsopComputerId = {cdfRsopComputerId} and type = '{type}' and parentId = {cdfParentId}", ref dt);
            foreach (DataRow row in dt.Rows)
            {
                // Source policy id, used to find its rsopGpo rows.
                int rsopPolicyIdCdf = SqliteHelper.GetIntFromDataRow(row, "id");
                Dictionary<string, string> fields = new Dictionary<string, string>();
                fields.Add("computerId", $"{computerId}");
                fields.Add("rsopComputerId", $"{ndfRsopComputerId}");
                fields.Add("parentId", $"{ndfParentId}");
                fields.Add("type", SqliteHelper.GetStringFromDataRow(row, "type", true));
                fields.Add("name", SqliteHelper.GetStringFromDataRow(row, "name", true));
                _ndfDb.InsertRow("rsopPolicy", fields, cmd);
                int rsopPolicyIdNdf = 0;
                // New policy id, written as rsopPolicyId on each copied rsopGpo row.
                _ndfDb.GetLastInsertedRowId(ref rsopPolicyIdNdf);

                DataTable dt2 = new DataTable();
                _cdfDb.GetDataTable($"select * from rsopGpo where rsopComputerId = {cdfRsopComputerId} and rsopPolicyId = {rsopPolicyIdCdf}", ref dt2);
                foreach (DataRow row2 in dt2.Rows)
                {
                    int rsopGpoIdCdf = SqliteHelper.GetIntFromDataRow(row2, "id");
                    // fields is reused. It is cleared here because the policy row has already been
                    // inserted with it.
                    fields.Clear();
                    fields.Add("computerId", $"{computerId}");
                    fields.Add("rsopComputerId", $"{ndfRsopComputerId}");
                    fields.Add("rsopPolicyId", $"{rsopPolicyIdNdf}");
                    fields.Add("name", SqliteHelper.GetStringFromDataRow(row2, "name", true));
                    _ndfDb.InsertRow("rsopGpo", fields, cmd);
                    int rsopGpoIdNdf = 0;
                    _ndfDb.GetLastInsertedRowId(ref rsopGpoIdNdf);

                    DataTable dt3 = new DataTable();
                    // These settings are selected by parentId and type g within the same source
                    // rsopComputer, and inserted with parentId set to the new rsopGpo id.
                    _cdfDb.GetDataTable($"select * from rsopNvp where rsopComputerId = {cdfRsopComputerId} and parentId = {rsopGpoIdCdf} and type = 'g'", ref dt3);
                    foreach (DataRow row3 in dt3.Rows)
                    {
                        int rsopGpoNvpIdCdf = SqliteHelper.GetIntFromDataRow(row3, "id");
                        fields.Clear();
                        fields.Add("computerId", $"{computerId}");
                        fields.Add("rsopComputerId", $"{ndfRsopComputerId}");
                        fields.Add("parentId", $"{rsopGpoIdNdf}");
                        fields.Add("type", SqliteHelper.GetStringFromDataRow(row3, "type", true));
                        fields.Add("name", SqliteHelper.GetStringFromDataRow(row3, "name", true));
                        fields.Add("value", SqliteHelper.GetStringFromDataRow(row3, "value", true));
                        _ndfDb.InsertRow("rsopNvp", fields, cmd);
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the PAN data of the computer. Its panFiles and panEntries rows are deleted,
        /// each source panFiles row is inserted, and that file's entries follow with panFileId set
        /// to the new id. Example: source file 2 inserted as target 57 makes entries with panFileId
        /// 2 get 57. Any exception is caught and discarded, so the merge carries on.
        /// </summary>
        private void UpdatePanData(int computerId)
        {
            try
            {
                WriteLog($"Merging PAN tables...");
                int rowsAffected = 0;
                _ndfDb.ExecuteNonQuery($"delete from panFiles where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from panEntries where computerId = {computerId}", ref rowsAffected);

                DataTable dt = new DataTable();
                // All source rows are taken, without a computerId filter.
                _cdfDb.GetDataTable($"select * from panFiles", ref dt);
                using (SQLiteCommand cmd = _ndfDb.GetCommand())
                {
                    using (SQLiteTransaction itransaction = _ndfDb.GetTransaction())
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            int ndfPanFileId = 0;
                            int cdfPanFileId = SqliteHelper.GetIntFromDataRow(row, "id");
                            Dictionary<string, string> fields = new Dictionary<string, string>();
                            fields.Add("computerId", $"{computerId}");
                            fields.Add("filename", SqliteHelper.GetStringFromDataRow(row, "filename", true));
                            fields.Add("accessTime", SqliteHelper.GetStringFromDataRow(row, "accessTime", true));
                            fields.Add("createdTime", SqliteHelper.GetStringFromDataRow(row, "createdTime", true));
                            fields.Add("modifiedTime", SqliteHelper.GetStringFromDataRow(row, "modifiedTime", true));
                            _ndfDb.InsertRow("panFiles", fields, cmd);
                            // ndfPanFileId must be read right after the file insert, before its
                            // entries are inserted.
                            _ndfDb.GetLastInsertedRowId(ref ndfPanFileId);

                            DataTable dt2 = new DataTable();
                            _cdfDb.GetDataTable($"select * from panEntries where panFileId = {cdfPanFileId}", ref dt2);
                            foreach (DataRow row2 in dt2.Rows)
                            {
                                // fields is cleared and reused for each entry once the file row is
                                // in.
                                fields.Clear();
                                fields.Add("computerId", $"{computerId}");
                                fields.Add("panFileId", $"{ndfPanFileId}");
                                fields.Add("cardType", SqliteHelper.GetStringFromDataRow(row2, "cardType", true));
                                fields.Add("cardNumber", SqliteHelper.GetStringFromDataRow(row2, "cardNumber", true));
                                fields.Add("count", SqliteHelper.GetStringFromDataRow(row2, "count", true));
                                _ndfDb.InsertRow("panEntries", fields, cmd);
                            }
                        }
                        _ndfDb.CommitTransaction(itransaction);
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Same scheme as UpdatePanData, for gdprFiles and gdprEntries. The computer's rows are
        /// deleted, each source file is inserted, then its entries follow with gdprFileId remapped:
        /// source 4 inserted as target 12 gives entries gdprFileId 12. Exceptions are caught and
        /// discarded.
        /// </summary>
        private void UpdateGdprData(int computerId)
        {
            try
            {
                WriteLog($"Merging GDPR tables...");
                int rowsAffected = 0;
                _ndfDb.ExecuteNonQuery($"delete from gdprFiles where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from gdprEntries where computerId = {computerId}", ref rowsAffected);

                DataTable dt = new DataTable();
                _cdfDb.GetDataTable($"select * from gdprFiles", ref dt);
                using (SQLiteCommand cmd = _ndfDb.GetCommand())
                {
                    using (SQLiteTransaction itransaction = _ndfDb.GetTransaction())
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Source id, used to select the entries of this file.
                            int cdfGdprFileId = SqliteHelper.GetIntFromDataRow(row, "id");
                            Dictionary<string, string> fields = new Dictionary<string, string>();
                            fields.Add("computerId", $"{computerId}");
                            fields.Add("filename", SqliteHelper.GetStringFromDataRow(row, "filename", true));
                            fields.Add("accessTime", SqliteHelper.GetStringFromDataRow(row, "accessTime", true));
                            fields.Add("createdTime", SqliteHelper.GetStringFromDataRow(row, "createdTime", true));
                            fields.Add("modifiedTime", SqliteHelper.GetStringFromDataRow(row, "modifiedTime", true));
                            _ndfDb.InsertRow("gdprFiles", fields, cmd);
                            int ndfGdprFileId = 0;
                            // New id, used as the gdprFileId of this file's entries.
                            _ndfDb.GetLastInsertedRowId(ref ndfGdprFileId);

                            DataTable dt2 = new DataTable();
                            _cdfDb.GetDataTable($"select * from gdprEntries where gdprFileId = {cdfGdprFileId}", ref dt2);
                            foreach (DataRow row2 in dt2.Rows)
                            {
                                fields.Clear();
                                fields.Add("computerId", $"{computerId}");
                                fields.Add("gdprFileId", $"{ndfGdprFileId}");
                                fields.Add("country", SqliteHelper.GetStringFromDataRow(row2, "country", true));
                                fields.Add("triggerTerm", SqliteHelper.GetStringFromDataRow(row2, "triggerTerm", true));
                                fields.Add("matchValue", SqliteHelper.GetStringFromDataRow(row2, "matchValue", true));
                                fields.Add("offset", SqliteHelper.GetStringFromDataRow(row2, "offset", true));
                                _ndfDb.InsertRow("gdprEntries", fields, cmd);
                            }
                        }
                        _ndfDb.CommitTransaction(itransaction);
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Replaces one product table and its key/value table for the computer; it is called once
        /// for the anti-spyware pair and once for the anti-virus pair. Products are inserted one by
        /// one. Each is followed by a transaction holding that product's key/value rows, with
        /// productId remapped. Exceptions are caught and discarded.
        /// </summary>
        private void UpdateAntiData(int computerId, string productTable, string kvpsTable)
        {
            try
            {
                WriteLog($"Merging {productTable} tables...");
                int rowsAffected = 0;
                // The table names come from the caller's two fixed pairs and are placed into the
                // SQL as they are.
                _ndfDb.ExecuteNonQuery($"delete from {productTable} where computerId = {computerId}", ref rowsAffected);
                _ndfDb.ExecuteNonQuery($"delete from {kvpsTable} where computerId = {computerId}", ref rowsAffected);

                DataTable dt = new DataTable();
                _cdfDb.GetDataTable($"select * from {productTable}", ref dt);
                foreach (DataRow row in dt.Rows)
                {
                    int ndfProductId = 0;
                    int cdfProductId = SqliteHelper.GetIntFromDataRow(row, "id");
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("computerId", $"{computerId}");
                    fields.Add("name", SqliteHelper.GetStringFromDataRow(row, "name", true));
                    fields.Add("type", SqliteHelper.GetStringFromDataRow(row, "type", true));
                    fields.Add("isEnabled", SqliteHelper.GetStringFromDataRow(row, "isEnabled", true));
                    fields.Add("upToDate", SqliteHelper.GetStringFromDataRow(row, "upToDate", true));
                    fields.Add("exePath", SqliteHelper.GetStringFromDataRow(row, "exePath", true));
                    // Whatever this overload writes into ndfProductId is replaced on the next line
                    // by the new row's id.
                    _ndfDb.InsertRow(productTable, fields, ref ndfProductId);

                    _ndfDb.GetLastInsertedRowId(ref ndfProductId);

                    DataTable dt2 = new DataTable();
                    // Source key/value rows are selected by the source product id.
                    _cdfDb.GetDataTable($"select * from {kvpsTable} where productId = {cdfProductId}", ref dt2);
                    // A command and a transaction are opened per product, so each product's
                    // key/value rows commit separately.
                    using (SQLiteCommand cmd = _ndfDb.GetCommand())
                    {
                        using (SQLiteTransaction itransaction = _ndfDb.GetTransaction())
                        {
                            foreach (DataRow row2 in dt2.Rows)
                            {
                                fields.Clear();
                                fields.Add("computerId", $"{computerId}");
                                fields.Add("productId", $"{ndfProductId}");
                                fields.Add("key", SqliteHelper.GetStringFromDataRow(row2, "key", true));
                                fields.Add("val", SqliteHelper.GetStringFromDataRow(row2, "val", true));
                                _ndfDb.InsertRow(kvpsTable, fields, cmd);
                            }
                            _ndfDb.CommitTransaction(itransaction);
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Replaces the shares of the computer together with their folder-security and trustee
        /// rows. The children are linked by shareId only, so the old share ids are read first and
        /// their children deleted before the shares. Each source share is then copied column by
        /// column using the target's column list. Its children are copied with shareId set to the
        /// new share id: source share 3 inserted as 18 gives children shareId 18. Exceptions are
        /// caught and discarded.
        /// </summary>
        private void UpdateComputerShares(int computerId)
        {
            try
            {
                string tableName = "shares";
                WriteLog($"Merging {tableName} tables...");


                // delete old shares
                DataTable dtOldShares = new DataTable();
                _ndfDb.GetDataTable($"select id from {tableName} where computerId = {computerId}", ref dtOldShares);
                int rowsAffected = 0;
                foreach (DataRow row in dtOldShares.Rows)
                {
                    int id = SqliteHelper.GetIntFromDataRow(row, "id");
                    _ndfDb.ExecuteNonQuery($"delete from sharesFolderSecurity where shareId = {id}", ref rowsAffected);
                    _ndfDb.ExecuteNonQuery($"delete from sharesTrustees where shareId = {id}", ref rowsAffected);
                }
                _ndfDb.ExecuteNonQuery($"delete from {tableName} where computerId = {computerId}", ref rowsAffected);


                // insert new shares
                DataTable dtShares = new DataTable();
                _cdfDb.GetDataTable($"select * from {tableName}", ref dtShares);
                // With no source shares the method stops after the deletes, leaving the computer
                // without shares.
                if (dtShares.Rows.Count < 1) return;
                // The target's columns drive the copy, so source columns the target lacks are
                // dropped. A column that fails to read from the source row is left out through the
                // inner catch.
                List<string> columnNames = _ndfDb.GetColumnNamesForTable(tableName);
                Dictionary<string, string> fields = new Dictionary<string, string>();

                int row1 = 0;
                foreach (DataRow rown in dtShares.Rows)
                {
                    fields.Clear();
                    string sharesId = "";
                    for (int count = 0; count < columnNames.Count; count++)
                    {
                        try
                        {
                            string columnName = columnNames[count];
                            if (columnName == "id")
                            {
                                // The source id is not copied; it is kept to select this share's
                                // children.
                                sharesId = SqliteHelper.GetStringFromDataRow(rown, columnName, true);
                                continue;
                            }
                            if (columnName == "computerId")
                            {
                                fields.Add(columnName, $"{computerId}");
                            }
                            else
                            {
                                string val = SqliteHelper.GetStringFromDataRow(rown, columnName, true);
                                fields.Add(columnName, val);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Shares are inserted one at a time with the ref overload, outside the child
                    // transactions.
                    _ndfDb.InsertRow(tableName, fields, ref row1);
                    int id = -1;
                    _ndfDb.GetLastInsertedRowId(ref id);
                    // If no new id was obtained, the children of this share are skipped.
                    if (id <= -1) continue;


                    // merge sharesFolderSecurity data
                    DataTable dtSecurityApplied = new DataTable();
                    _cdfDb.GetDataTable($"select * from sharesFolderSecurity where shareId = {sharesId}", ref dtSecurityApplied);
                    fields.Clear();
                    // Column list of the target child table; id is skipped and shareId replaced
                    // below.
                    List<string> shareColumnNames = _ndfDb.GetColumnNamesForTable("sharesFolderSecurity");
                    using (SQLiteCommand cmd = _ndfDb.GetCommand())
                    {
                        using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                        {
                            foreach (DataRow appliedRow in dtSecurityApplied.Rows)
                            {
                                fields.Clear();
                                for (int count = 0; count < shareColumnNames.Count; count++)
                                {
                                    try
                                    {
                                        string columnName = shareColumnNames[count];
                                        if (columnName == "id")
                                        {
                                            continue;
                                        }
                                        if (columnName == "shareId")
                                        {
                                            fields.Add(columnName, $"{id}");
                                        }
                                        else
                                        {
                                            string val = SqliteHelper.GetStringFromDataRow(appliedRow, columnName, true);
                                            fields.Add(columnName, val);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                _ndfDb.InsertRow("sharesFolderSecurity", fields, cmd);
                            }
                            _ndfDb.CommitTransaction(transaction);
                        }
                    }


                    // merge sharesTrustees data
                    DataTable dtTrustees = new DataTable();
                    // Trustees are selected by the same source share id and copied like the
                    // folder-security rows.
                    _cdfDb.GetDataTable($"select * from sharesTrustees where shareId = {sharesId}", ref dtTrustees);
                    fields.Clear();
                    shareColumnNames.Clear();
                    shareColumnNames = _ndfDb.GetColumnNamesForTable("sharesTrustees");
                    using (SQLiteCommand cmd = _ndfDb.GetCommand())
                    {
                        using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                        {
                            foreach (DataRow trusteeRow in dtTrustees.Rows)
                            {
                                fields.Clear();
                                for (int count = 0; count < shareColumnNames.Count; count++)
                                {
                                    try
                                    {
                                        string columnName = shareColumnNames[count];
                                        if (columnName == "id")
                                        {
                                            continue;
                                        }
                                        if (columnName == "shareId")
                                        {
                                            fields.Add(columnName, $"{id}");
                                        }
                                        else
                                        {
                                            string val = SqliteHelper.GetStringFromDataRow(trusteeRow, columnName, true);
                                            fields.Add(columnName, val);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                _ndfDb.InsertRow("sharesTrustees", fields, cmd);
                            }
                            _ndfDb.CommitTransaction(transaction);
                        }
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Generic copy of one computer table from source to target. The computer's target rows are
        /// deleted first. Every source row, without a computerId filter, is then inserted with
        /// computerId set to the target id, and id is left for the target to assign. Only columns
        /// the target table has are copied. If the target lacks the table, it is created from the
        /// source's table definition. Exceptions are caught and discarded.
        /// </summary>
        protected virtual void UpdateComputerSecondaryTable(string tableName, int computerId)
        {
            try
            {
                int rowsAffected = 0;

                // delete old data where computerId uses ndfId
                string err = _ndfDb.ExecuteNonQuery($"delete from {tableName} where computerId = {computerId}", ref rowsAffected);


                DataTable dtCdfRows = new DataTable();
                _cdfDb.GetDataTable($"select * from {tableName}", ref dtCdfRows);
                // An empty source table ends the method after the delete, so the computer has no
                // rows left in this table.
                if (dtCdfRows.Rows.Count < 1) return;
                // An empty column list is treated as the table not existing in the target.
                List<string> NdfColumnNames = _ndfDb.GetColumnNamesForTable(tableName);

                // if table does not exist in ndf, create it based on cdf
                if (NdfColumnNames.Count < 1)
                {
                    NdfColumnNames = _cdfDb.GetColumnNamesForTable(tableName);
                    if (NdfColumnNames.Count < 1) return;
                    // Clones the source table definition. The column list is read again so the
                    // copy uses what was actually created, and if it is still empty the method
                    // stops.
                    string sqlTable = _cdfDb.GetCreateTableCommandForCloning(tableName);
                    int rowsAffected2 = -1;
                    _ndfDb.ExecuteNonQuery(sqlTable, ref rowsAffected2);
                    NdfColumnNames = _ndfDb.GetColumnNamesForTable(tableName);
                    if (NdfColumnNames.Count < 1)
                    {
                        return;
                    }
                }

                using (SQLiteCommand cmd = _ndfDb.GetCommand())
                {
                    using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                    {
                        // migrate the data
                        Dictionary<string, string> fields = new Dictionary<string, string>();
                        foreach (DataRow rown in dtCdfRows.Rows)
                        {
                            fields.Clear();
                            for (int count = 0; count < NdfColumnNames.Count; count++)
                            {
                                try
                                {
                                    string columnName = NdfColumnNames[count];
                                    // id is left out so the target assigns its own key.
                                    if (columnName == "id")
                                    {
                                        continue;
                                    }
                                    if (columnName == "computerId")
                                    {
                                        fields.Add(columnName, $"{computerId}");
                                    }
                                    else
                                    {
                                        string val = SqliteHelper.GetStringFromDataRow(rown, columnName, true);
                                        fields.Add(columnName, val);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // All rows go through the shared command and are committed together.
                            _ndfDb.InsertRow(tableName, fields, cmd);
                        }
                        _ndfDb.CommitTransaction(transaction);
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Appends the source scanStats rows to the target once per source. The guid of the source
        /// row with id 1 identifies the source. If it is empty or already present in the target,
        /// nothing is copied, so merging the same source twice adds no duplicate stats. Every
        /// column except id is copied, guid included, and no computerId is set. The table is
        /// created from the source definition when the target lacks it. Exceptions are caught and
        /// discarded.
        /// </summary>
        protected virtual void UpdateScanStatsTables()
        {
            try
            {
                string tableName = "scanStats";

                // get guid of first scan stat inserted into cdf
                string guid = "";
                _cdfDb.GetStringFromDatabase(tableName, "guid", "id = 1", ref guid);
                if (guid == "")
                {
                    return;
                }
                int count = 0;
                // GetCountFromTable fills count with the number of target rows carrying this guid.
                _ndfDb.GetCountFromTable(tableName, $"guid = '{SqlReady(guid)}'", ref count);
                if (count > 0)
                {
                    return;
                }


                DataTable dtScanStats = new DataTable();
                _cdfDb.GetDataTable($"select * from {tableName}", ref dtScanStats);
                if (dtScanStats.Rows.Count < 1) return;
                List<string> ndfColumnNamesScan = _ndfDb.GetColumnNamesForTable(tableName);
                if (ndfColumnNamesScan.Count < 1)
                {
                    ndfColumnNamesScan = _cdfDb.GetColumnNamesForTable(tableName);
                    if (ndfColumnNamesScan.Count < 1) return;
                    string sqlTable = _cdfDb.GetCreateTableCommandForCloning(tableName);
                    int rowsAffected2 = -1;
                    _ndfDb.ExecuteNonQuery(sqlTable, ref rowsAffected2);
                    ndfColumnNamesScan = _ndfDb.GetColumnNamesForTable(tableName);
                    if (ndfColumnNamesScan.Count < 1)
                    {
                        return;
                    }
                }


                using (SQLiteCommand cmd = _ndfDb.GetCommand())
                {
                    using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                    {
                        // migrate the data
                        Dictionary<string, string> fields = new Dictionary<string, string>();
                        foreach (DataRow rown in dtScanStats.Rows)
                        {
                            fields.Clear();
                            for (int index = 0; index < ndfColumnNamesScan.Count; index++)
                            {
                                try
                                {
                                    string columnName = ndfColumnNamesScan[index];
                                    if (columnName == "id")
                                    {
                                        continue;
                                    }
                                    // guid is copied unchanged, which is what lets the check above
                                    // recognise a source merged before.
                                    string val = SqliteHelper.GetStringFromDataRow(rown, columnName, true);
                                    fields.Add(columnName, val);
                                }
                                catch
                                {
                                }
                            }
                            _ndfDb.InsertRow(tableName, fields, cmd);
                        }
                        _ndfDb.CommitTransaction(transaction);
                    }
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Finds or creates the target computers row for the Linux source and then calls
        /// UpdateExistingLinuxComputerData. Only one lookup is made, by name within _domainId,
        /// unlike the four checks of MergeCdf. Returns "" on success or an error text; exceptions
        /// become their message.
        /// </summary>
        private string MergeLinuxCdfFile()
        {
            try
            {
                #region FIND CDF COMPUTER NAME

                WriteLog("Checking if computer already exists in domain...");

                int computerId = -1;
                string id = "";
                bool exists = false;

                string cdfComputerName = _linuxComputer.hostname;
                // A hostname with a dot is shortened to the part before the dot that
                // MyUtility.GetStringBefore returns, then trimmed, so web01.lan becomes web01.
                // Without a dot the hostname is used as is.
                if (_linuxComputer.hostname.Contains("."))
                {
                    cdfComputerName = MyUtility.GetStringBefore(cdfComputerName, ".").Trim();
                }


                // check if computer name already exists in specified domain (-1 can have multiple matches for the same computer name)
                _ndfDb.GetStringFromDatabase("computers", "id", $"domainId = {_domainId} AND name like '{SqlReady(cdfComputerName)}'", ref id);
                if (id != "")
                {
                    // A non-numeric id counts as no match, so a new row is created.
                    if (int.TryParse(id, out computerId)) exists = true;
                }

                if (exists)
                {
                    WriteLog($"Exists. ID: {computerId}");
                    UpdateExistingLinuxComputerData(computerId);
                }
                else
                {
                    WriteLog("Does not exist, creating...");
                    int rowsAffected = -1;
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("domainId", $"{_domainId}");
                    fields.Add("scanRecordId", "-1");
                    // The shortened name itself, not a quote-doubled copy, is inserted.
                    fields.Add("name", cdfComputerName);

                    string err = _ndfDb.InsertRow("computers", fields, ref rowsAffected);
                    if (err != "")
                    {
                        return err;
                    }
                    _ndfDb.GetLastInsertedRowId(ref computerId);
                    if (computerId == -1)
                    {
                        return "Failed to insert new computer.";
                    }

                    WriteLog($"New ID: {computerId}");
                    UpdateExistingLinuxComputerData(computerId);
                }
                #endregion FIND CDF COMPUTER NAME

            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }


        /// <summary>
        /// Writes the Linux source onto target row computerId inside one transaction, and does
        /// nothing unless that row exists exactly once. The computers row gets fixed run flags and
        /// values from _linuxComputer. Each linux table, listeningPortsLocal, the hipaa tables,
        /// panFiles/panEntries and webServerLogs has the computer's rows deleted and rebuilt from
        /// the parsed lists, and scan stats are added last. There is no catch, so an exception
        /// leaves the transaction uncommitted and reaches the caller.
        /// </summary>
        private void UpdateExistingLinuxComputerData(int computerId)
        {
            int rowsAffected = -1;

            DataTable dt = new DataTable();
            _ndfDb.GetDataTable($"select id from computers where id = {computerId}", ref dt);

            if (dt.Rows.Count == 1)
            {
                using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                {
                    WriteLog($"Merging computers table...");
                    // The flags are stored as the strings True and False; hipaarun is set to False
                    // on every Linux merge.
                    string err = _ndfDb.ExecuteNonQuery($"update computers set localrun = 'True' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set cdfrun = 'True' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set hipaarun = 'False' where id = {computerId}", ref rowsAffected);
                    // SqlReady turns a null domain into an empty string, so a null value clears
                    // localDomain.
                    err = _ndfDb.ExecuteNonQuery($"update computers set localDomain = '{SqlReady(_linuxComputer.resolvConf.domain)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set osVersion = '{SqlReady(_linuxComputer.kernel)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set os = '{SqlReady(_linuxComputer.os)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set osArchitecture = '{SqlReady(_linuxComputer.osArchitecture)}' where id = {computerId}", ref rowsAffected);
                    // caption receives the same os text as os.
                    err = _ndfDb.ExecuteNonQuery($"update computers set caption = '{SqlReady(_linuxComputer.os)}' where id = {computerId}", ref rowsAffected);
                    List<string> ipAddresses = new List<string>();
                    foreach (LinuxNic nic in _linuxComputer.nics)
                    {
                        if (nic.ip != "" && nic.ip !="127.0.0.1") ipAddresses.Add(nic.ip);
                    }

                    // Addresses are joined with a comma and space, so A and B give "A, B". When no
                    // address remains, ipAddresses keeps its previous value.
                    if (ipAddresses.Count > 0) err = _ndfDb.ExecuteNonQuery($"update computers set ipAddresses = '{SqlReady(String.Join(", ", ipAddresses.ToArray()))}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set manufacturer = '{SqlReady(_linuxComputer.manufacturer)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set makeModel = '{SqlReady(_linuxComputer.makeModel)}' where id = {computerId}", ref rowsAffected);
                    // CPU columns change only when at least one cpu was parsed. Example: two cpus
                    // with cores "4" and "x" give cpuCount 2 and cpuCoreCount 4, since an
                    // unparsable core count adds 0. processorName and cpu take the first cpu's
                    // name.
                    if (_linuxComputer.cpus.Count > 0)
                    {
                        int totalCores = 0;
                        foreach (LinuxCpu cpu in _linuxComputer.cpus)
                        {
                            int cores = 0;
                            int.TryParse(cpu.cores, out cores);
                            totalCores += cores;
                        }
                        err = _ndfDb.ExecuteNonQuery($"update computers set processorName = '{SqlReady(_linuxComputer.cpus[0].name)}' where id = {computerId}", ref rowsAffected);
                        err = _ndfDb.ExecuteNonQuery($"update computers set cpu = '{SqlReady(_linuxComputer.cpus[0].name)}' where id = {computerId}", ref rowsAffected);
                        err = _ndfDb.ExecuteNonQuery($"update computers set cpuCount = '{_linuxComputer.cpus.Count}' where id = {computerId}", ref rowsAffected);
                        err = _ndfDb.ExecuteNonQuery($"update computers set cpuCoreCount = '{totalCores}' where id = {computerId}", ref rowsAffected);
                    }
                    // ram is copied as the parsed text, without unit conversion.
                    err = _ndfDb.ExecuteNonQuery($"update computers set ram = '{SqlReady(_linuxComputer.ram)}' where id = {computerId}", ref rowsAffected);

                    WriteLog($"Merging linuxCpus table...");
                    // Each child table is replaced: the computer's rows are deleted, then one row
                    // is written per parsed object, with computerId as the extra column.
                    _ndfDb.DeleteRows("linuxCpus", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxCpu cpu in _linuxComputer.cpus) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxCpus", cpu, "computerId", computerId);

                    WriteLog($"Merging linuxPackages table...");
                    _ndfDb.DeleteRows("linuxPackages", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxPackage pkg in _linuxComputer.packages) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxPackages", pkg, "computerId", computerId);

                    WriteLog($"Merging linuxMemoryBanks table...");
                    _ndfDb.DeleteRows("linuxMemoryBanks", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxMemoryBank mem in _linuxComputer.memoryBanks) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxMemoryBanks", mem, "computerId", computerId);

                    WriteLog($"Merging linuxNics table...");
                    _ndfDb.DeleteRows("linuxNics", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxNic nic in _linuxComputer.nics) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxNics", nic, "computerId", computerId);

                    WriteLog($"Merging linuxMountPoints table...");
                    _ndfDb.DeleteRows("linuxMountPoints", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxMountPoint point in _linuxComputer.mountPoints) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxMountPoints", point, "computerId", computerId);

                    WriteLog($"Merging linuxLastLogin table...");
                    _ndfDb.DeleteRows("linuxLastLogin", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxLastLogin login in _linuxComputer.lastLogins) SqliteHelper.ObjectToDatabase(_ndfDb, "linuxLastLogin", login, "computerId", computerId);

                    WriteLog($"Merging linuxResolvConf table...");
                    _ndfDb.DeleteRows("linuxResolvConf", "computerId = " + computerId, ref rowsAffected);
                    // resolvConf becomes a single row; the server and search-domain lists are
                    // stored joined with ", ".
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("computerId", $"{computerId}");
                    fields.Add("domain", _linuxComputer.resolvConf.domain ?? "");
                    fields.Add("dnsServers", String.Join (", ", _linuxComputer.resolvConf.dnsServers.ToArray()) ?? "");
                    fields.Add("searchDomains", String.Join(", ", _linuxComputer.resolvConf.searchDomains.ToArray()) ?? "");
                    SqliteHelper.FieldsToDatabase(_ndfDb, "linuxResolvConf", fields);

                    WriteLog($"Merging listeningPortsLocal table...");
                    _ndfDb.DeleteRows("listeningPortsLocal", "computerId = " + computerId, ref rowsAffected);
                    foreach (ListeningPortLocal port in _linuxComputer.listeningPortsLocal)
                    {
                        SqliteHelper.ObjectToDatabase(_ndfDb, "listeningPortsLocal", port, "computerId", computerId);
                    }

                    WriteLog($"Merging linuxFirewalls table...");
                    _ndfDb.DeleteRows("linuxFirewalls", "computerId = " + computerId, ref rowsAffected);
                    foreach (LinuxFirewall fw in _linuxComputer.firewalls)
                    {
                        SqliteHelper.ObjectToDatabase(_ndfDb, "linuxFirewalls", fw, "computerId", computerId);
                    }

                    // if no last login is found, add the collections rundate as last login (client was online)
                    dt = new DataTable();
                    // This runs after the updates above. The fallback uses _runDate, which DoWork
                    // or MergeCdfForExistingComputer loads from the target.
                    _ndfDb.GetDataTable($"select lastLogon, lastLogonTimestamp from computers where id = {computerId}", ref dt);
                    if (dt.Rows.Count == 1)
                    {
                        string lastLogon = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 0, true);
                        string timestamp = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 1, true);
                        if (lastLogon == "" && timestamp == "")
                        {
                            DateTime dtTemp = new DateTime();
                            DateTime.TryParse(_runDate, out dtTemp);
                            string err2 = _ndfDb.ExecuteNonQuery($"update computers set lastLogon = '{SqliteHelper.SQLiteDateTime(dtTemp)}' where id = {computerId}", ref rowsAffected);
                        }
                    }

                    // The hipaa rows are deleted even when the parsed lists are empty, so an empty
                    // list removes the old rows.
                    _ndfDb.DeleteRows("hipaaMedicalFiles", "computerId = " + computerId, ref rowsAffected);
                    foreach (HipaaMedicalFile mf in _linuxComputer.hipaaMedicalFiles)
                    {
                        WriteLog($"Merging hipaaMedicalFiles table...");
                        SqliteHelper.ObjectToDatabase(_ndfDb, "hipaaMedicalFiles", mf, "computerId", computerId);
                    }
                    _ndfDb.DeleteRows("hipaaMailFiles", "computerId = " + computerId, ref rowsAffected);
                    foreach (HipaaMailFile mf in _linuxComputer.hipaaMailFiles)
                    {
                        WriteLog($"Merging hipaaMailFiles table...");
                        SqliteHelper.ObjectToDatabase(_ndfDb, "hipaaMailFiles", mf, "computerId", computerId);
                    }
                    WriteLog($"Merging panEntries table...");
                    // The parentheses around the id don't change the condition; both PAN tables
                    // are cleared before reinsertion.
                    _ndfDb.DeleteRows("panFiles", $"computerId = ({computerId})", ref rowsAffected);
                    _ndfDb.DeleteRows("panEntries", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (PanScanFile file in _linuxComputer.panScanFiles)
                    {
                        fields.Clear();
                        fields.Add("computerId", $"{computerId}");
                        fields.Add("filename", file.filename);
                        fields.Add("accessTime", file.accessTime);
                        fields.Add("createdTime", file.createTime);
                        fields.Add("modifiedTime", file.modTime);
                        // Each file is inserted first so its new id can be read for the entries: a
                        // file stored as 57 gives its entries panFileId 57.
                        _ndfDb.InsertRow("panFiles", fields, ref rowsAffected);
                        int pkid = 0;
                        _ndfDb.GetLastInsertedRowId(ref pkid);
                        foreach (PanScanEntry entry in file.panEntries)
                        {
                            Dictionary<string, string> fields2 = new Dictionary<string, string>();
                            fields2.Add("computerId", $"{computerId}");
                            fields2.Add("panFileId", $"{pkid}");
                            fields2.Add("cardType", entry.cardType);
                            fields2.Add("cardNumber", entry.cardNumber);
                            fields2.Add("count", entry.count);
                            _ndfDb.InsertRow("panEntries", fields2, ref rowsAffected);
                        }
                    }
                    // merge web server logs
                    _ndfDb.DeleteRows("webServerLogs", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (WebserverLog wsl in _linuxComputer.webserverLogs)
                    {
                        WriteLog($"Merging webServerLogs table...");
                        SqliteHelper.ObjectToDatabase(_ndfDb, "webServerLogs", wsl, "computerId", computerId);
                    }
                    // add scan stats
                    if (_linuxComputer.collectionElapsedSeconds != "")
                    {
                        // Scan stats are written only when elapsed seconds were collected. Three
                        // rows share a new GUID, with properties scanType (value cdf),
                        // elapsedSeconds and os. A fresh GUID is made on each merge, so unlike
                        // UpdateScanStatsTables there is no duplicate check, and every merge adds
                        // three rows.
                        string guid = Guid.NewGuid().ToString();
                        Dictionary<string, string> fields2 = new Dictionary<string, string>();
                        fields2.Add("guid", guid ?? "");
                        fields2.Add("property", "scanType");
                        fields2.Add("value", "cdf");
                        _ndfDb.InsertRow("scanStats", fields2, ref rowsAffected);
                        fields2.Clear();
                        fields2.Add("guid", guid ?? "");
                        fields2.Add("property", "elapsedSeconds");
                        fields2.Add("value", _linuxComputer.collectionElapsedSeconds ?? "");
                        _ndfDb.InsertRow("scanStats", fields2, ref rowsAffected);
                        fields2.Clear();
                        fields2.Add("guid", guid ?? "");
                        fields2.Add("property", "os");
                        fields2.Add("value", _linuxComputer.os ?? "");
                        _ndfDb.InsertRow("scanStats", fields2, ref rowsAffected);
                    }

                    // The commit happens only when no statement above threw.
                    _ndfDb.CommitTransaction(transaction);
                }


            }
        }


        /// <summary>
        /// macOS counterpart of MergeLinuxCdfFile: one lookup by software.computerName within
        /// _domainId, then UpdateExistingMacOsComputerData on the found or new row. The name is not
        /// shortened at dots. Returns "" on success or an error text.
        /// </summary>
        private string MergeMacOsCdfFile()
        {
            try
            {
                #region FIND CDF COMPUTER NAME

                WriteLog("Checking if computer already exists in domain...");

                int computerId = -1;
                string id = "";
                bool exists = false;

                string cdfComputerName = _macComputer.software.computerName;
                // The quote-doubled name is used only in the lookup; the insert below uses the raw
                // name.
                cdfComputerName = cdfComputerName.Replace("'", "''");
                

                // check if computer name already exists in specified domain (-1 can have multiple matches for the same computer name)
                _ndfDb.GetStringFromDatabase("computers", "id", $"domainId = {_domainId} AND name like '{cdfComputerName}'", ref id);
                if (id != "")
                {
                    if (int.TryParse(id, out computerId)) exists = true;
                }

                if (exists)
                {
                    WriteLog($"Exists. ID: {computerId}");
                    UpdateExistingMacOsComputerData(computerId);
                }
                else
                {
                    WriteLog("Does not exist, creating...");

                    int rowsAffected = -1;
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("domainId", $"{_domainId}");
                    fields.Add("scanRecordId", "-1");
                    fields.Add("name", _macComputer.software.computerName);

                    string err = _ndfDb.InsertRow("computers", fields, ref rowsAffected);
                    if (err != "")
                    {
                        return err;
                    }
                    _ndfDb.GetLastInsertedRowId(ref computerId);
                    if (computerId == -1)
                    {
                        return "Failed to insert new computer.";
                    }

                    WriteLog($"New ID: {computerId}");
                    UpdateExistingMacOsComputerData(computerId);
                }
                #endregion FIND CDF COMPUTER NAME
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }


        /// <summary>
        /// macOS counterpart of UpdateExistingLinuxComputerData, with the same structure: no action
        /// unless row computerId exists once, one transaction, and no catch. It fills the computers
        /// row from software and hardware. It replaces the macOsApps, macOsMemoryBanks, macOsNics
        /// and macOsMountPoints rows from lists, and the diagnostics, firewall, hardware, lastLogin
        /// and software tables with one row each. Then come resolvConf, encryptionDetected,
        /// listening ports and the hipaa tables. It adds no PAN, web log or scan stat rows.
        /// </summary>
        private void UpdateExistingMacOsComputerData(int computerId)
        {
            int rowsAffected = -1;
            string err = "";

            DataTable dt = new DataTable();
            _ndfDb.GetDataTable($"select id from computers where id = {computerId}", ref dt);

            if (dt.Rows.Count == 1)
            {
                using (SQLiteTransaction transaction = _ndfDb.GetTransaction())
                {

                    WriteLog($"Merging computers table...");
                    err = _ndfDb.ExecuteNonQuery($"update computers set localrun = 'True' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set cdfrun = 'True' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set hipaarun = 'False' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set localDomain = '{SqlReady(_macComputer.resolvConf.domain)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set osVersion = '{SqlReady(_macComputer.software.kernelVersion)}' where id = {computerId}", ref rowsAffected);
                    // os and caption both take systemVersion; osVersion takes kernelVersion.
                    err = _ndfDb.ExecuteNonQuery($"update computers set os = '{SqlReady(_macComputer.software.systemVersion)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set caption = '{SqlReady(_macComputer.software.systemVersion)}' where id = {computerId}", ref rowsAffected);

                    err = _ndfDb.ExecuteNonQuery($"update computers set osArchitecture = '{SqlReady(_macComputer.osArchitecture)}' where id = {computerId}", ref rowsAffected);
                    List<string> ipAddresses = new List<string>();
                    foreach (MacNetwork nw in _macComputer.networkList)
                    {
                        // Each network contributes its ipV4Addresses text as one entry when it is
                        // non-empty.
                        if (nw.ipV4Addresses != "") ipAddresses.Add(nw.ipV4Addresses);
                    }
                    if (ipAddresses.Count > 0) err = _ndfDb.ExecuteNonQuery($"update computers set ipAddresses = '{SqlReady(String.Join(", ", ipAddresses.ToArray()))}' where id = {computerId}", ref rowsAffected);
                    // manufacturer is a fixed literal on this path.
                    err = _ndfDb.ExecuteNonQuery($"update computers set manufacturer = 'Apple' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set makeModel = '{SqlReady(_macComputer.hardware.modelName)}' where id = {computerId}", ref rowsAffected);
                    // processorName and cpu combine name and speed as "name @ speed".
                    err = _ndfDb.ExecuteNonQuery($"update computers set processorName = '{SqlReady(_macComputer.hardware.processorName)} @ {SqlReady(_macComputer.hardware.processorSpeed)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set cpu = '{SqlReady(_macComputer.hardware.processorName)} @ {SqlReady(_macComputer.hardware.processorSpeed)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set cpuCount = '{SqlReady(_macComputer.hardware.numberOfProcessors)}' where id = {computerId}", ref rowsAffected);
                    err = _ndfDb.ExecuteNonQuery($"update computers set cpuCoreCount = '{SqlReady(_macComputer.hardware.totalNumberOfCores)}' where id = {computerId}", ref rowsAffected);
                    // ram is set only when the memory text is in GB and holds a whole number,
                    // which is multiplied by 1024: "8 GB" gives 8192. Text such as "8.5 GB", or a
                    // value in MB, leaves ram unchanged.
                    if (_macComputer.hardware.memory.Contains("GB"))
                    {
                        string mem = _macComputer.hardware.memory.Replace("GB", "").Trim();
                        int macMem = 0;
                        if (int.TryParse(mem, out macMem))
                        {
                            macMem *= 1024;
                            err = _ndfDb.ExecuteNonQuery($"update computers set ram = '{macMem}' where id = {computerId}", ref rowsAffected);
                        }
                    }

                    WriteLog($"Merging macOsApps table...");
                    _ndfDb.DeleteRows("macOsApps", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (MacApp app in _macComputer.appList) SqliteHelper.ObjectToDatabase(_ndfDb, "macOsApps", app, "computerId", computerId);

                    WriteLog($"Merging macOsMemoryBanks table...");
                    _ndfDb.DeleteRows("macOsMemoryBanks", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (MacMemoryBank bank in _macComputer.memoryBankList) SqliteHelper.ObjectToDatabase(_ndfDb, "macOsMemoryBanks", bank, "computerId", computerId);

                    WriteLog($"Merging macOsNics table...");
                    _ndfDb.DeleteRows("macOsNics", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (MacNetwork nic in _macComputer.networkList) SqliteHelper.ObjectToDatabase(_ndfDb, "macOsNics", nic, "computerId", computerId);

                    WriteLog($"Merging macOsMountPoints table...");
                    _ndfDb.DeleteRows("macOsMountPoints", $"computerId = ({computerId})", ref rowsAffected);
                    foreach (MacMountPoint mp in _macComputer.mountPointList) SqliteHelper.ObjectToDatabase(_ndfDb, "macOsMountPoints", mp, "computerId", computerId);

                    WriteLog($"Merging macOsDiagnostics table...");
                    _ndfDb.DeleteRows("macOsDiagnostics", $"computerId = ({computerId})", ref rowsAffected);
                    // Single objects are written as one row each, after the computer's old row is
                    // deleted.
                    SqliteHelper.ObjectToDatabase(_ndfDb, "macOsDiagnostics", _macComputer.diagnostics, "computerId", computerId);

                    WriteLog($"Merging macOsFirewall table...");
                    _ndfDb.DeleteRows("macOsFirewall", $"computerId = ({computerId})", ref rowsAffected);
                    SqliteHelper.ObjectToDatabase(_ndfDb, "macOsFirewall", _macComputer.firewall, "computerId", computerId);

                    WriteLog($"Merging macOsHardware table...");
                    _ndfDb.DeleteRows("macOsHardware", $"computerId = ({computerId})", ref rowsAffected);
                    SqliteHelper.ObjectToDatabase(_ndfDb, "macOsHardware", _macComputer.hardware, "computerId", computerId);

                    WriteLog($"Merging macOsLastLogin table...");
                    _ndfDb.DeleteRows("macOsLastLogin", $"computerId = ({computerId})", ref rowsAffected);
                    SqliteHelper.ObjectToDatabase(_ndfDb, "macOsLastLogin", _macComputer.lastLogin, "computerId", computerId);

                    WriteLog($"Merging macOsSoftware table...");
                    _ndfDb.DeleteRows("macOsSoftware", $"computerId = ({computerId})", ref rowsAffected);
                    SqliteHelper.ObjectToDatabase(_ndfDb, "macOsSoftware", _macComputer.software, "computerId", computerId);

                    WriteLog($"Merging macOsResolvConf table...");
                    _ndfDb.DeleteRows("macOsResolvConf", $"computerId = ({computerId})", ref rowsAffected);
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    fields.Add("computerId", $"{computerId}");
                    fields.Add("domain", _macComputer.resolvConf.domain ?? "");
                    fields.Add("dnsServers", String.Join(", ", _macComputer.resolvConf.dnsServers.ToArray()) ?? "");
                    fields.Add("searchDomains", String.Join(", ", _macComputer.resolvConf.searchDomains.ToArray()) ?? "");
                    // Stored as on the Linux path: one resolvConf row with the lists joined by ",
                    // ".
                    SqliteHelper.FieldsToDatabase(_ndfDb, "macOsResolvConf", fields);

                    // if no last login is found, add the collections rundate as last login (client was online)
                    dt = new DataTable();
                    _ndfDb.GetDataTable($"select lastLogon, lastLogonTimestamp from computers where id = {computerId}", ref dt);
                    if (dt.Rows.Count == 1)
                    {
                        string lastLogon = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 0, true);
                        string timestamp = SqliteHelper.GetStringFromDataRow(dt.Rows[0], 1, true);
                        if (lastLogon == "" && timestamp == "")
                        {
                            DateTime dtTemp = new DateTime();
                            DateTime.TryParse(_runDate, out dtTemp);
                            string err2 = _ndfDb.ExecuteNonQuery($"update computers set lastLogon = '{SqliteHelper.SQLiteDateTime(dtTemp)}' where id = {computerId}", ref rowsAffected);
                        }
                    }

                    WriteLog($"Merging encryptionDetected table...");
                    _ndfDb.DeleteRows("encryptionDetected", $"computerId = ({computerId})", ref rowsAffected);
                    // The encryption row exists only when fileVaultStatus equals "on" exactly. Any
                    // other value, including a different letter case, leaves the table empty for
                    // this computer.
                    if (_macComputer.fileVaultStatus == "on")
                    {
                        fields.Clear();
                        fields.Add("computerId", $"{computerId}");
                        fields.Add("encryptionType", "FileVault");
                        SqliteHelper.FieldsToDatabase(_ndfDb, "encryptionDetected", fields);
                    }

                    WriteLog($"Merging listeningPortsLocal table...");
                    _ndfDb.DeleteRows("listeningPortsLocal", "computerId = " + computerId, ref rowsAffected);
                    foreach (MacListeningPortLocal port in _macComputer.listeningPortsLocal)
                    {
                        SqliteHelper.ObjectToDatabase(_ndfDb, "listeningPortsLocal", port, "computerId", computerId);
                    }

                    // Same delete-then-insert pattern for the hipaa tables, without log lines.
                    _ndfDb.DeleteRows("hipaaMedicalFiles", "computerId = " + computerId, ref rowsAffected);
                    foreach (HipaaMedicalFile mf in _macComputer.hipaaMedicalFiles)
                    {
                        SqliteHelper.ObjectToDatabase(_ndfDb, "hipaaMedicalFiles", mf, "computerId", computerId);
                    }
                    _ndfDb.DeleteRows("hipaaMailFiles", "computerId = " + computerId, ref rowsAffected);
                    foreach (HipaaMailFile mf in _macComputer.hipaaMailFiles)
                    {
                        SqliteHelper.ObjectToDatabase(_ndfDb, "hipaaMailFiles", mf, "computerId", computerId);
                    }

                    // The commit happens only when no statement above threw.
                    _ndfDb.CommitTransaction(transaction);
                }
            }
        }

        #endregion ==================== PUBLIC FUNCTIONS ====================
    }
}
