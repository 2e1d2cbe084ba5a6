/*
 * Copies logon and failed-logon records from the local Security event log, limited to the last 30
 * days, into a freshly created, password-protected SQLite database. GetData opens a log and
 * rebuilds the database through SqliteDatabaseSetup. GetLoginEvents then builds an XPath query
 * from the event ID list, inserts one eventlogs row and one computers row, and passes the reader
 * to ProcessEventLogs. ProcessEventLogs parses each record's XML and stores one logonevents row
 * per matching event. The session settings, the shared SqliteOutput and the log are static fields,
 * so all calls share them.
 */
using System;

using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Security;
using System.Xml;
using Utility;

namespace SecurityDetective
{
    internal static class LoginEvents
    {
        /// <summary>
        /// The list is used twice: to build the query's EventID filter and again in
        /// ProcessEventLogs to choose which records are stored. It also holds 548 and 549, which
        /// the block comment does not list.
        /// </summary>
        private static List<int> logonEventIds = new List<int>
        {
            // Windows
            /*
                Windows Logon event IDs and related events:

                Windows 2000/XP/2003
                528   Successful Logon (User, Computer)
                529   Logon Failure - Unkown user name or bad password
                530   Logon Failure - Account logon time restriction violation
                531   Logon Failure - Account currently disabled
                532   Logon Failure - The specified user account has expired.
                533   Logon Failure - User not allowed to logon at this computer
                534   Logon Failure - The user has not been granted the requested logon type 
                     at this machine
                535   Logon Failure - The specified account's password has expired
                536   Logon Failure - The NetLogon component is not active
                537   Logon Failure - An unexpected error occurred during logon 
                538   User Logoff - Logoff Initiated by: The Operating System
                539   Logon Failure - Account locked out
                540   Successful Network Logon - User ID, Domain, User SID, LogonID (Users and Groups)
                541   IKE security association established.
                542   IKE security association ended.
                543   IKE security association establishment failed because peer could not authenticate.
                544   IKE security association establishment failed because peer sent invalid proposal.
                545   IKE security association establishment failed because authorization failure.

                // Windows Vista, Server 2008+
                4624  An account was successfully logged on.
                4625  An account failed to log on
                4634  An account was logged off
                4647  User initiated logoff
                4648  A logon was attempted using explicit credentials

                // Windows XP
                682   Session reconnected to winstation
                683   Session disconnected from winstation 

            */
            528, // Win 2000-2003 - Successful Logon (User, Computer)
			540, // Win 2000-2003 - Successful Network Logon - User ID, Domain, User SID, LogonID (Users and Groups)
			4624, // Windows Vista/Server 2008+ - An account was successfully logged on.
			529, // Win 2000-2003 - Logon Failure - Unknown user name or bad password
			530, // Win 2000-2003 - Logon Failure - Account logon time restriction violation
			531, // Win 2000-2003 - Logon Failure - Account currently disabled
			532, // Win 2000-2003 - Logon Failure - The specified user account has expired
			533, // Win 2000-2003 - Logon Failure - User not allowed to logon at this computer
			534, // Win 2000-2003 - Logon Failure - The user has not been granted the requested logon type at this machine
			535, // Win 2000-2003 - Logon Failure - The specified account's password has expired
			536, // Win 2000-2003 - Logon Failure - The NetLogon component is not active
			537, // Win 2000-2003 - Logon Failure - An unexpected error occurred during logon
			539, // Win 2000-2003 - Logon Failure - Account locked out
            548, // Win 2000-2003 - Account Name Not Mapped to SID
            549, // Win 2000-2003 - Local policy violation
            4625, // Windows Vista/Server 2008+ - An account failed to log on
            4648 // Windows Vista/Server 2008+ - A logon was attempted using explicit credentials
        };
        /// <summary>
        /// No code in this class assigns the credential fields, so credsuser stays empty and
        /// GetLoginEvents opens a local session.
        /// </summary>
        private static string credsuser = "";
        private static string credspwd = "";
        private static string credsdomain = "";
        /// <summary>
        /// Look-back window in days. With 30, only events created at or after now minus 30 days
        /// match. A value of 0 or less drops the time condition from the query.
        /// </summary>
        private static int days = 30;
        private static string computer = "";
        private static string elog = "";
        /// <summary>
        /// SqliteDatabaseSetup replaces this object through its ref parameter. The connection
        /// string it ends with is the one GetLoginEvents opens.
        /// </summary>
        private static SqliteOutput sqlOutput = new SqliteOutput();
        private static Utility.Log log;

        public static void StopEverything() { }

        /// <summary>
        /// Any existing file at dbfile is deleted and recreated, so results from an earlier run are
        /// lost.
        /// </summary>
        public static void GetData(string dbfile)
        {
            try
            {
                computer = Environment.MachineName;
                elog = "Security";

                // set up the log file
                log = new Utility.Log(DataCollection.workdir, "loginEvents", "log");
                log.Open();
                log.Write("Start of Log");

                // create the database file
                if (!SqliteDatabaseSetup(ref sqlOutput, dbfile, "loginDatabaseErrors"))
                {
                    // Setup reports failure only when the blank template cannot be copied or the
                    // new file cannot be opened.
                    log.Write("FAILED TO SETUP LOGIN DATABASE!.");
                    sqlOutput.CloseLog();
                    log.Close();
                    return;
                }

                // get the login events
                GetLoginEvents();

                // Closes the error log that SqliteDatabaseSetup opened under the
                // loginDatabaseErrors name.
                sqlOutput.CloseLog();

                log.Write("End of Log");
                log.Close();
            }
            catch (Exception e)
            {
                // GetLoginEvents catches only EventLogException, so other failures, such as
                // database errors, end up here.
                log.Write("EXCEPTION: " + e.ToString());
                sqlOutput.CloseLog();
                log.Close();
            }
        }

        /// <summary>
        /// Deletes any file at dbname and copies a blank database there. It then opens the copy
        /// once without a password, sets DataCollection.dbpwd, and switches the connection string
        /// to the password-bearing parameters. It returns false only on copy or open failure. An
        /// exception while setting the password is printed and the method still returns true. When
        /// forNda is set, no password is applied and the connection string keeps the no-password
        /// parameters.
        /// </summary>
        public static bool SqliteDatabaseSetup(ref SqliteOutput sql, string dbname, string logFile)
        {
            // delete db if its there
            if (System.IO.File.Exists(dbname))
            {
                System.IO.File.Delete(dbname);
            }
            // setup the output
            sql = new SqliteOutput();
            sql.OpenLog(DataCollection.workdir, logFile, "log");
            // CopyBlankDatabase reports failure by returning non-empty text, not by throwing.
            string errors = sql.CopyBlankDatabase(dbname, true);
            if (errors != "")
            {
                Console.WriteLine("Could not copy blank collection database. " + errors);
                return false;
            }
            // open the database file to set the password
            try
            {
                // The first open must use the no-password parameters because the copied file has
                // no password yet.
                sql.connectionString = @"Data Source=" + dbname + ";" + DataCollection.extraDbParamsNoPwd;
                SQLiteDatabase tmpsqlite = new SQLiteDatabase(sql.connectionString);
                errors = tmpsqlite.Open();
                if (errors != "")
                {
                    // This writes to the class's static log, so GetData must have opened it before
                    // this method is called.
                    log.Write("Failed to open database file. " + errors);
                    return false;
                }
                if (!DataCollection.forNda)
                {
                    tmpsqlite.SetPassword(DataCollection.dbpwd);
                }
                tmpsqlite.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            if (!DataCollection.forNda)
            {
                // This is assigned only after the password has been set, so every later open uses
                // the parameters that carry it.
                sql.connectionString = @"Data Source=" + dbname + ";" + DataCollection.extraDbParams;
            }

            return true;
        }

        /// <summary>
        /// Forwards to the same static log and has the same precondition: GetData must have opened
        /// it.
        /// </summary>
        public static void WriteToLog(string msg)
        {
            log.Write(msg);
        }

        public static void GetLoginEvents()
        {
            log.Write("Start of collection.");
            Stopwatch sw = new Stopwatch();
            sw.Start();
            EventLogSession els = null;
            if (!String.IsNullOrEmpty(credsuser))
            {
                // The plain-text password is turned into a SecureString only to build a
                // credentialed session for the given domain and user.
                SecureString ss = MyUtility.GetSecureString(credspwd);
                els = new EventLogSession(computer, credsdomain, credsuser, ss, SessionAuthentication.Default);
                ss.Dispose();
            }
            else
            {
                els = new EventLogSession(computer);
            }
            // Builds an OR chain from the list. For the first three entries it would read
            // "EventID=528 or EventID=540 or EventID=4624". Index 0 is read directly, so the list
            // must not be empty.
            string eventIds = "EventID=" + logonEventIds[0];
            for (int i = 1; i < logonEventIds.Count; i++)
            {
                eventIds += " or EventID=" + logonEventIds[i];
            }
            // Without a time limit the query is *[System[(EventID=528 or ...)]]. The branch below
            // adds a TimeCreated condition inside the same System predicate.
            string strQuery = "*[System[(" + eventIds + ")]]";
            // add days
            if (days > 0)
            {
                DateTime pastTime = DateTime.Now.AddDays(-days);
                // The "o" format applied to a UTC value gives ISO 8601 text ending in Z, which
                // matches the form of the SystemTime attribute being compared.
                string ts = pastTime.ToUniversalTime().ToString("o");
                strQuery = "*[System[(" + eventIds + ") and TimeCreated[@SystemTime >= '" + ts + "']]]";
            }
            // PathType.LogName treats elog as a channel name. The session decides which machine is
            // read.
            EventLogQuery query = new EventLogQuery(elog, PathType.LogName, strQuery);
            query.Session = els;

            // look at the event log
            try
            {
                log.Write("Querying event log (this can take a while)...");
                // Reading the Security channel needs sufficient rights. Access and query errors
                // surface as EventLogException, which the catch below handles.
                using EventLogReader logReader = new EventLogReader(query);
                // open the sqlite database
                SQLiteDatabase db = new SQLiteDatabase(sqlOutput.connectionString);
                db.Open();
                // The ids come from GetLastInsertedRowId called right after each insert, so each
                // insert must come before its read-back.
                int eventlogid = 0;
                int computerid = 0;
                int rowid = 0;
                // insert eventlog into db
                log.Write("Creating eventlog entry for " + elog + "...");
                Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("logname", elog);
                db.InsertRow("eventlogs", data, ref rowid);
                db.GetLastInsertedRowId(ref eventlogid);
                // insert computer into db
                log.Write("Creating computer entry for " + computer + "...");
                // The same dictionary is cleared and reused for the computers row.
                data.Clear();
                data.Add("name", computer);
                db.InsertRow("computers", data, ref rowid);
                db.GetLastInsertedRowId(ref computerid);
                // start the event log processing
                log.Write("Processing logs...");
                ProcessEventLogs(logReader, computerid, eventlogid, db);
                // close the database
                db.Close();
            }
            catch (EventLogException ele)
            {
                // Only EventLogException is handled here. Anything else goes up to GetData,
                // skipping the timing lines below.
                log.Write("EXCEPTION: " + ele.Message);
            }
            finally
            {
                els.Dispose();
            }
            sw.Stop();
            log.Write("Time: " + sw.Elapsed);
            log.Write("End of collection.");
        }

        /// <summary>
        /// Reads records until ReadEvent returns null and counts each one. For every record it
        /// parses the XML, converts TimeCreated to Unix seconds and collects the EventData Data
        /// elements by their first attribute. A row goes to logonevents only when the ID is in the
        /// list and the log is Security. A failure on any record skips that record silently and
        /// moves on.
        /// </summary>
        public static void ProcessEventLogs(EventLogReader logReader, int computerid, int eventlogid, SQLiteDatabase db)
        {
            int rowid = 0;
            int count = 0;
            Dictionary<string, string> data = new Dictionary<string, string>();
            // The count includes records that later fail to parse or are not stored, so the logged
            // total is the number read, not the number saved.
            for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null; eventInstance = logReader.ReadEvent())
            {
                count++;
                var eventXml = eventInstance.ToXml();
                data.Clear();
                data.Add("computerid", "" + computerid);
                data.Add("eventlogid", "" + eventlogid);
                Dictionary<string, string> eventData = new Dictionary<string, string>();

                // copy data from xml
                string sourceAddress = "";
                string utcTime = "";
                try
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.LoadXml(eventXml);
                    // get namespace
                    string xmlns = xdoc.DocumentElement.Attributes["xmlns"].Value;
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdoc.NameTable);
                    nsmgr.AddNamespace("Me", xmlns);
                    try
                    {
                        XmlNode timeNode = xdoc.SelectSingleNode("/Me:Event/Me:System/Me:TimeCreated", nsmgr);
                        if (timeNode != null)
                        {
                            // convert to unix time
                            utcTime = timeNode.Attributes[0].Value;
                            // If Parse throws, the catch leaves utcTime holding the raw attribute
                            // text, and that text is stored unchanged.
                            DateTime timeVal = DateTime.Parse(utcTime).ToUniversalTime();
                            long unixTimeStamp = ToUnixTime(timeVal);
                            utcTime = unixTimeStamp.ToString();
                        }
                    }
                    catch { }
                    XmlNodeList xNodes = xdoc.SelectNodes("/Me:Event/Me:EventData/Me:Data", nsmgr);
                    foreach (XmlNode node in xNodes)
                    {
                        try
                        {
                            // this is for eventlogs like system
                            string key = node.Attributes[0].Value;
                            string value = node.InnerText.Trim();
                            eventData.Add(key, value);
                        }
                        catch { }
                    }
                    // decide when to add the rest of the log data
                    if (logonEventIds.Contains(eventInstance.Id) && eventInstance.LogName == "Security")
                    {
                        data.Clear();
                        data.Add("computerid", "" + computerid);
                        data.Add("utctime", utcTime ?? "");
                        // Keys missing from the event's EventData become empty strings through
                        // GetDictionaryValue's default.
                        data.Add("accountname", GetDictionaryValue(eventData, "TargetUserName") ?? "");
                        data.Add("accountdomain", GetDictionaryValue(eventData, "TargetDomainName") ?? "");
                        data.Add("logontype", GetDictionaryValue(eventData, "LogonType") ?? "");
                        data.Add("sourceaddress", GetDictionaryValue(eventData, "IpAddress") ?? "");
                        data.Add("logonprocess", GetDictionaryValue(eventData, "LogonProcessName") ?? "");
                        data.Add("authpackage", GetDictionaryValue(eventData, "AuthenticationPackageName") ?? "");
                        data.Add("processname", GetDictionaryValue(eventData, "ProcessName") ?? "");
                        data.Add("eventId", "" + eventInstance.Id);
                        db.InsertRow("logonevents", data, ref rowid);
                    }

                }
                catch { }
                eventInstance.Dispose();
            }
            // whatever number of events we can't read, just continue on.
            log.Write("Total Events in Log: " + count.ToString());
        }

        /// <summary>
        /// Adds the node's InnerText, or "" when the XPath matches nothing. Adding a key that
        /// already exists throws, the error is swallowed, and the existing value is kept.
        /// </summary>
        public static void AddToDataFromXpath(XmlDocument xdoc, XmlNamespaceManager nsmgr, string xpath, string dataKey, Dictionary<string, string> data)
        {
            try
            {
                XmlNode node = xdoc.SelectSingleNode(xpath, nsmgr);
                if (node != null)
                {
                    data.Add(dataKey, node.InnerText);
                }
                else
                {
                    data.Add(dataKey, "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the rendered message, or "" if formatting fails for any reason, such as missing
        /// message resources.
        /// </summary>
        public static string GetEventLogMessage(EventRecord e)
        {
            try
            {
                return e.FormatDescription();
            }
            catch { }

            return "";
        }

        /// <summary>
        /// The defVal default is "", so a missing key gives an empty string unless the caller
        /// passes another value.
        /// </summary>
        public static string GetDictionaryValue(Dictionary<string, string> data, string key, string defVal = "")
        {
            if (data.ContainsKey(key))
            {
                return data[key];
            }
            return defVal;
        }

        /// <summary>
        /// The result has Utc kind. For example, 86400 gives one day after the epoch.
        /// </summary>
        public static DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        public static long ToUnixTime(DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Subtraction ignores DateTimeKind, so the date must already be UTC, as
            // ProcessEventLogs ensures. Convert.ToInt64 rounds half to even, so 2.5 seconds
            // becomes 2.
            return Convert.ToInt64((date - epoch).TotalSeconds);
        }
    }

}
