/*
 * The collection database that a collector writes: CopyBlankDatabase makes a blank one from the
 * schema that ships beside the program (blankCollection.sql, from SecurityDetective), and
 * connectionString is what the collector then opens it with. Errors go to an optional log.
 */
using System;
using System.Data.SQLite;
using System.IO;


namespace Utility {
    public class SqliteOutput {
        public string connectionString = "";
        private Log log;

        public void OpenLog(string folder, string name, string ext) {
            log = new Log(folder, name, ext);
            log.Open();
        }

        public void CloseLog() {
            if (log != null) log.Close();
        }

        // Returns "" when the blank database was made, else the reason.
        public string CopyBlankDatabase(string file, bool overwrite) {
            string error = "";
            try {
                if (File.Exists(file)) {
                    if (!overwrite) return file + " already exists.";
                    File.Delete(file);
                }
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "blankCollection.sql"));
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file + ";")) {
                    connection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(schema, connection)) {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e) {
                error = e.Message;
            }
            if (error != "" && log != null) log.Write("CopyBlankDatabase: " + error);
            return error;
        }
    }
}
