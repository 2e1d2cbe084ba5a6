/*
 * Settings shared by every collector of one run: the output folder (workdir), the program's own
 * folder (cwd), the server that answers the outbound port test, the scanner's site key and scan
 * id, and the connection parameters of the logon events database. CollectionManager.SetCommonGlobals
 * sets the folders and the server from the command line before any collector starts.
 */
using System;
using System.Threading;

namespace SecurityDetective
{
    public static class DataCollection
    {
        public static string workdir = "";
        public static string cwd = "";
        public static string externalServer = "localhost";
        public static string abdsSiteKey = "";
        public static string abdsScanId = "";
        /// <summary>
        /// Read by the long-running collectors between steps; setting it makes them stop early.
        /// </summary>
        public static bool cancelCollection = false;
        /// <summary>
        /// When set, the logon events database is left without a password.
        /// </summary>
        public static bool forNda = false;
        /// <summary>
        /// When cleared, PoliciesDetection skips the Group Policy API and goes straight to the
        /// script fallback.
        /// </summary>
        public static bool getGpos = true;
        public static string dbpwd = "sd-collection";
        /// <summary>
        /// Connection string parts that follow "Data Source=...;": extraDbParams carries the
        /// password, extraDbParamsNoPwd opens a database that has none yet.
        /// </summary>
        public static string extraDbParamsNoPwd = "Version=3;";
        public static string extraDbParams = extraDbParamsNoPwd + "Password=" + dbpwd + ";";

        /// <summary>
        /// Signals the event; an event that its waiter has already closed is ignored.
        /// </summary>
        public static void SafeSet(ManualResetEvent doneEvent)
        {
            try
            {
                doneEvent.Set();
            }
            catch (ObjectDisposedException) { }
        }
    }
}
