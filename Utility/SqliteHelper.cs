/*
 * Helpers around SQLiteDatabase for the merge: taking the collection database (.s3db) out of a
 * CDF zip, opening a database file, reading DataRow values as text or numbers, and writing an
 * object's public fields or a set of fields as one new row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Utility;


namespace SQLiteHelper {
    public static class SqliteHelper {
        /// <summary>
        /// Extracts the first .s3db entry of the zip into folder and hands back its file name. An
        /// existing file is replaced only when overwrite is set; a locked one is tried again every
        /// 250 ms until waitMs has passed.
        /// </summary>
        public static string ExtractS3DB(string cdfFile, string folder, ref string dbFile, bool overwrite, int waitMs) {
            dbFile = "";
            try {
                using (ZipArchive zip = ZipFile.OpenRead(cdfFile)) {
                    ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".s3db", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) return "No database in " + cdfFile;
                    DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
                    while (true) {
                        try {
                            entry.ExtractToFile(Path.Combine(folder, entry.Name), overwrite);
                            break;
                        }
                        catch (IOException) {
                            if (!overwrite || DateTime.UtcNow >= until) throw;
                            Thread.Sleep(250);
                        }
                    }
                    dbFile = entry.Name;
                }
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        // null when the file cannot be opened as a database.
        public static SQLiteDatabase OpenDatabase(string file) {
            if (!File.Exists(file)) return null;
            SQLiteDatabase db = new SQLiteDatabase("Data Source=" + file + ";");
            return db.Open() == "" ? db : null;
        }

        // "" for a missing column or a null value.
        public static string GetStringFromDataRow(DataRow row, string column, bool trim) {
            if (!row.Table.Columns.Contains(column)) return "";
            return ValueToString(row[column], trim);
        }

        public static string GetStringFromDataRow(DataRow row, int index, bool trim) {
            if (index < 0 || index >= row.Table.Columns.Count) return "";
            return ValueToString(row[index], trim);
        }

        private static string ValueToString(object value, bool trim) {
            string s = value == null || value == DBNull.Value ? "" : value.ToString();
            return trim ? s.Trim() : s;
        }

        // -1 when the column is missing or does not hold a whole number.
        public static int GetIntFromDataRow(DataRow row, string column) {
            int value;
            return int.TryParse(GetStringFromDataRow(row, column, true), out value) ? value : -1;
        }

        public static string SQLiteDateTime(DateTime dt) {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Inserts one row into table: each public field of obj is a column of the same name, plus
        /// keyName = keyValue.
        /// </summary>
        public static string ObjectToDatabase(SQLiteDatabase db, string table, object obj, string keyName, int keyValue) {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add(keyName, keyValue.ToString());
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) {
                object value = field.GetValue(obj);
                fields[field.Name] = value == null ? "" : value.ToString();
            }
            return FieldsToDatabase(db, table, fields);
        }

        public static string FieldsToDatabase(SQLiteDatabase db, string table, Dictionary<string, string> fields) {
            int rowsAffected = 0;
            return db.InsertRow(table, fields, ref rowsAffected);
        }
    }
}
