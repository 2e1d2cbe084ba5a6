/*
 * A plain text log file named <name>.<ext> in a folder. Open creates the file (an older one is
 * replaced), Write appends one line with a timestamp in front, Close flushes and closes it. Writes
 * before Open or after Close are dropped.
 */
using System;
using System.IO;


namespace Utility {
    public class Log {
        private string filename;
        private StreamWriter writer;

        public Log(string folder, string name, string ext) {
            filename = Path.Combine(folder, name + "." + ext);
        }

        public string Open() {
            try {
                writer = new StreamWriter(filename, false);
                writer.AutoFlush = true;
            }
            catch (Exception e) {
                return e.Message;
            }
            return "";
        }

        public void Close() {
            lock (this) {
                if (writer != null) writer.Close();
                writer = null;
            }
        }

        public void Write(string msg) {
            Write(msg, 0, true, true);
        }

        /// <summary>
        /// indent puts that many tabs before the text; timestamp and newline choose whether the line
        /// starts with the time and ends with a line break.
        /// </summary>
        public void Write(string msg, int indent, bool timestamp, bool newline) {
            lock (this) {
                if (writer == null) return;
                string line = new string('\t', Math.Max(indent, 0)) + msg;
                if (timestamp) line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line;
                if (newline) writer.WriteLine(line);
                else writer.Write(line);
            }
        }
    }
}
