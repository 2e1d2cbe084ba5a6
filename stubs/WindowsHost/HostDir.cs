/*
 * Where the stand-ins for the Windows hosts find the sample machine's data: the folder named by
 * the environment variable WINDOWS_HOST_DIR (stubs/host holds one such machine). Unset or empty,
 * there is no machine data, and each stand-in fails as the real API would on a machine lacking it.
 */
using System;
using System.IO;

namespace WindowsHost
{
    internal static class HostDir
    {
        /// <summary>
        /// The path of the given part of the machine's data, or null when WINDOWS_HOST_DIR is not
        /// set.
        /// </summary>
        internal static string Get(params string[] parts)
        {
            string root = Environment.GetEnvironmentVariable("WINDOWS_HOST_DIR");
            if (String.IsNullOrEmpty(root))
            {
                return null;
            }
            string path = root;
            foreach (string part in parts)
            {
                path = Path.Combine(path, part);
            }
            return path;
        }
    }
}
