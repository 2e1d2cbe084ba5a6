/*
 * One SQLite connection over System.Data.SQLite, opened from a connection string. Every call
 * returns its error as text ("" when fine) instead of throwing, and hands results back through ref
 * parameters. Rows are inserted with parameters; the SQL that callers pass in (where clauses,
 * statements) runs as they wrote it. Transactions nest: an inner one joins the outer one, and only
 * the outermost commit writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;


namespace Utility {
    /// <summary>
    /// Holds at most one connection at a time. Call Open and check that it returned "" before using
    /// anything else. GetTransaction, CommitTransaction and GetCommand have no catch, so on a null
    /// connection they throw NullReferenceException; the other methods return that exception's
    /// message instead.
    /// </summary>
    public class SQLiteDatabase {
        private string connectionString;
        private SQLiteConnection connection;

        public SQLiteDatabase(string connectionString) {
            this.connectionString = connectionString;
        }

        public string Open() {
            try {
                connection = new SQLiteConnection(connectionString);
                connection.Open();
                // A wrong or missing password shows only when the first page is read.
                using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from sqlite_master", connection)) {
                    cmd.ExecuteScalar();
                }
            }
            catch (Exception e) {
                // Close sets the connection back to null, so after a failed Open the object
                // behaves as if it was never opened.
                Close();
                return e.Message;
            }
            return "";
        }

        public string Close() {
            try {
                if (connection != null) connection.Close();
                // Clearing the field makes a second Close a no-op that returns "".
                connection = null;
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public string SetPassword(string password) {
            try {
                // This re-keys the open database only. The connectionString field keeps its old
                // value, so a later Open on this object uses the old password.
                connection.ChangePassword(password);
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public SQLiteTransaction GetTransaction() {
            // The caller owns the returned transaction and must commit or dispose it.
            return connection.BeginTransaction();
        }

        public void CommitTransaction(SQLiteTransaction transaction) {
            transaction.Commit();
        }

        public SQLiteCommand GetCommand() {
            return connection.CreateCommand();
        }

        /// <summary>
        /// rowsAffected is the ExecuteNonQuery count, 1 for a successful single insert. When the
        /// insert throws, it keeps whatever value the caller passed in.
        /// </summary>
        public string InsertRow(string table, Dictionary<string, string> fields, ref int rowsAffected) {
            try {
                using (SQLiteCommand cmd = connection.CreateCommand()) {
                    rowsAffected = Insert(table, fields, cmd);
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        // Reuses the caller's command, so that a run of inserts does not build a command each time.
        public string InsertRow(string table, Dictionary<string, string> fields, SQLiteCommand cmd) {
            try {
                // The affected-row count is dropped here. Callers of this overload learn success
                // only from the returned text.
                Insert(table, fields, cmd);
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        // A null value is stored as empty text.
        private static int Insert(string table, Dictionary<string, string> fields, SQLiteCommand cmd) {
            // The keys are read into one list, so each column name and its "@p" parameter share an
            // index. Example: fields {name: "a", size: null} build insert into "t" ("name",
            // "size") values (@p0, @p1), with @p0 = "a" and @p1 = "".
            List<string> names = fields.Keys.ToList();
            // Clearing matters when the command is reused. Parameters left over from an earlier
            // row with more fields would otherwise stay on it.
            cmd.Parameters.Clear();
            for (int i = 0; i < names.Count; i++) {
                cmd.Parameters.AddWithValue("@p" + i, fields[names[i]] ?? "");
            }
            cmd.CommandText = "insert into " + Quote(table) + " (" + String.Join(", ", names.Select(Quote)) + ") values ("
                + String.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
            return cmd.ExecuteNonQuery();
        }

        public string GetLastInsertedRowId(ref int id) {
            try {
                // LastInsertRowId is a long and is cast to int here. It reflects the last insert
                // made on this connection.
                id = (int)connection.LastInsertRowId;
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        // value is "" when no row matches.
        public string GetStringFromDatabase(string table, string column, string where, ref string value) {
            value = "";
            try {
                // Without an order by, limit 1 returns whichever matching row SQLite reaches
                // first. Both a missing row and an SQL NULL leave value as "", so callers cannot
                // tell those two cases apart.
                using (SQLiteCommand cmd = new SQLiteCommand("select " + Quote(column) + " from " + Quote(table) + " where " + where + " limit 1", connection)) {
                    object o = cmd.ExecuteScalar();
                    if (o != null && o != DBNull.Value) value = o.ToString();
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        /// <summary>
        /// dt must already exist. Load adds the reader's rows to whatever dt already holds rather
        /// than replacing them.
        /// </summary>
        public string GetDataTable(string sql, ref DataTable dt) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, connection))
                using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                    dt.Load(reader);
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public string ExecuteNonQuery(string sql, ref int rowsAffected) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, connection)) {
                    rowsAffected = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public string GetCountFromTable(string table, string where, ref int count) {
            // count is reset before the query, so it reads 0 whenever the query fails.
            count = 0;
            try {
                using (SQLiteCommand cmd = new SQLiteCommand("select count(*) from " + Quote(table) + " where " + where, connection)) {
                    count = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public string DeleteRows(string table, string where, ref int rowsAffected) {
            // where must be a full condition. Passing "1" matches and deletes every row.
            return ExecuteNonQuery("delete from " + Quote(table) + " where " + where, ref rowsAffected);
        }

        // Empty when the table does not exist.
        public List<string> GetColumnNamesForTable(string table) {
            List<string> names = new List<string>();
            try {
                using (SQLiteCommand cmd = new SQLiteCommand("select name from pragma_table_info(@table)", connection)) {
                    cmd.Parameters.AddWithValue("@table", table);
                    using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                        while (reader.Read()) names.Add(reader.GetString(0));
                    }
                }
            }
            catch { }
            return names;
        }

        public string GetTableNamesWithColumnName(ref List<string> names, string column) {
            names = new List<string>();
            DataTable dt = new DataTable();
            string err = GetDataTable("select name from sqlite_master where type = 'table' order by name", ref dt);
            foreach (DataRow row in dt.Rows) {
                string table = row[0].ToString();
                if (GetColumnNamesForTable(table).Contains(column)) names.Add(table);
            }
            // If listing the tables fails, dt stays empty, names comes back empty and err holds
            // the reason.
            return err;
        }

        // The statement that created the table, to create the same table in another database.
        public string GetCreateTableCommandForCloning(string table) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand("select sql from sqlite_master where type = 'table' and name = @table", connection)) {
                    cmd.Parameters.AddWithValue("@table", table);
                    // No matching table gives "", because the null scalar falls through as to "".
                    return cmd.ExecuteScalar() as string ?? "";
                }
            }
            catch {
                return "";
            }
        }

        private static string Quote(string name) {
            // The name is wrapped in double quotes and inner quotes are doubled, so my"tab becomes
            // "my""tab" and can serve as a table or column name.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
