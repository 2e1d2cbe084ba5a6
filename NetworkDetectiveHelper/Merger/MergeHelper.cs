/*
 * MergeHelper: the NDF's domains table, found by name or added (UpsertDomain).
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Utility;


namespace NetworkDetectiveHelper.Merger
{
    public static class MergeHelper
    {
        /// <summary>
        /// Sets id to the domain's id in the domains table, adding the domain when it is not there (names
        /// compare without regard to case). The message says "created" or "already"; anything else is the error.
        /// </summary>
        public static string UpsertDomain(SQLiteDatabase db, string name, ref int id)
        {
            try
            {
                using (SQLiteCommand cmd = db.GetCommand())
                {
                    cmd.CommandText = "select id from domains where name = @name collate nocase limit 1";
                    cmd.Parameters.AddWithValue("@name", name ?? "");
                    object found = cmd.ExecuteScalar();
                    if (found != null && found != DBNull.Value)
                    {
                        id = Convert.ToInt32(found);
                        return $"Domain {name} already exists.";
                    }
                }
                int rowsAffected = 0;
                string error = db.InsertRow("domains", new Dictionary<string, string>() { { "name", name ?? "" } }, ref rowsAffected);
                if (error != "")
                {
                    return error;
                }
                error = db.GetLastInsertedRowId(ref id);
                return error != "" ? error : $"Domain {name} created.";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
