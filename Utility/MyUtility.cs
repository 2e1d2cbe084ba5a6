/*
 * Small shared helpers: command-line flags, cutting strings at a marker, quiet file deletion,
 * process ids by name and a SecureString from plain text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;


namespace Utility {
    public static class MyUtility {
        // Flags are matched whole and without regard to case, so "-RDC" counts as "-rdc".
        public static bool ArgHave(string[] args, string flag) {
            return args.Any(a => String.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        // The text after the first marker, or "" when the marker is not there.
        public static string GetStringAfter(string s, string marker) {
            int i = s.IndexOf(marker, StringComparison.Ordinal);
            return i < 0 ? "" : s.Substring(i + marker.Length);
        }

        // The text before the first marker, or "" when the marker is not there.
        public static string GetStringBefore(string s, string marker) {
            int i = s.IndexOf(marker, StringComparison.Ordinal);
            return i < 0 ? "" : s.Substring(0, i);
        }

        public static void FileDelete(string path) {
            try {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        public static List<int> GetPidsByProcessByName(string name) {
            return Process.GetProcessesByName(name).Select(p => p.Id).ToList();
        }

        public static SecureString GetSecureString(string text) {
            SecureString ss = new SecureString();
            foreach (char c in text ?? "") ss.AppendChar(c);
            ss.MakeReadOnly();
            return ss;
        }

        /// <summary>
        /// Deletes the files in folder whose extension is in the list. A file that is still locked
        /// is tried again every 250 ms until waitMs has passed.
        /// </summary>
        public static void RemoveFilesWithExtension(string folder, List<string> extensions, int waitMs = 0) {
            if (!Directory.Exists(folder)) return;
            DateTime until = DateTime.UtcNow.AddMilliseconds(waitMs);
            foreach (string file in Directory.GetFiles(folder)) {
                if (!extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                while (true) {
                    try {
                        File.Delete(file);
                        break;
                    }
                    catch (IOException) {
                        if (DateTime.UtcNow >= until) break;
                        Thread.Sleep(250);
                    }
                    catch {
                        break;
                    }
                }
            }
        }
    }
}
