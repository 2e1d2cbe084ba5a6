/*
 * MergeEngine: reads a Linux or macOS CDF, which is the collected JSON document gzip-compressed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;


namespace NetworkDetectiveHelper.Merger
{
    public static class MergeEngine
    {
        /// <summary>
        /// The JSON document of a Linux or macOS CDF, or "" for any other file. isMac is set when the
        /// document is a macOS one: only that document has the "software" member.
        /// </summary>
        public static string DecodeCdfForLinuxAndMac(string path, ref bool isMac)
        {
            isMac = false;
            try
            {
                string json = "";
                using (FileStream file = File.OpenRead(path))
                {
                    using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
                    using (StreamReader reader = new StreamReader(gzip))
                    {
                        json = reader.ReadToEnd();
                    }
                }
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    // Throws for a document that is not an object.
                    isMac = doc.RootElement.TryGetProperty("software", out _);
                }
                return json;
            }
            catch
            {
                return "";
            }
        }
    }
}
