// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;
using System.IO;

namespace SAM.API
{
    public static class Steam
    {
        /// <summary>
        /// The folder named by STEAM_PATH; null when it is unset or does not exist.
        /// </summary>
        public static string GetInstallPath()
        {
            string path = Environment.GetEnvironmentVariable("STEAM_PATH");
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return null;
            }
            return path;
        }
    }
}
